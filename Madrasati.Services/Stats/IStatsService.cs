/*
 * Supplies the dashboard statistics as one DashboardStats object, fetched asynchronously.
 */
namespace Madrasati.Services.Stats;

public interface IStatsService
{
    Task<DashboardStats> GetDashboardAsync();
}
