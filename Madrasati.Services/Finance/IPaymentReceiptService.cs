/*
 * Writes a PDF receipt for one payment, identified by id, to outputPath.
 */
namespace Madrasati.Services.Finance;

public interface IPaymentReceiptService
{
    Task GeneratePdfAsync(int paymentId, string outputPath);
}
