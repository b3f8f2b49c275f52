/*
 * Progress of a cloud transfer; a null TotalBytes means the total is unknown.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCloudTransferProgress(
    long BytesTransferred,
    long? TotalBytes);
