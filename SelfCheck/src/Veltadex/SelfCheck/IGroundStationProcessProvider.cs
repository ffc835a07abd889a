/*
 * Abstraction that returns the current ground station process snapshots as a list.
 */
namespace Veltadex.SelfCheck;

public interface IGroundStationProcessProvider
{
    IReadOnlyList<GroundStationProcessSnapshot> GetProcesses();
}
