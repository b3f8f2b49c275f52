/*
 * Declares async storage for one device session: a load whose result is nullable, a save and a
 * clear.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Wellalia.Licensing;

public interface IWellaliaDeviceSessionStore
{
    Task<WellaliaDeviceSession?> LoadAsync(
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        WellaliaDeviceSession session,
        CancellationToken cancellationToken = default);

    Task ClearAsync(
        CancellationToken cancellationToken = default);
}
