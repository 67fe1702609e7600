/*
 * Interface for reading CPU, memory, OS and graphics adapter details; implementations supply every
 * value.
 */
namespace Renlato.Windows.Platform;

public interface IDeviceReader
{
    string CpuName();
    int LogicalCores();
    long TotalPhysicalBytes();
    int OsBuild();
    string OsVersion();
    string Architecture();
    IReadOnlyList<GpuInfo> Adapters();
}
