// Stand-in for System.ServiceProcess, whose ServiceController Mono does not implement: a service is a line
// "name,Status" in services.txt of the stand-in machine (StubMachine.cs), and Stop and Start move it at once.
// Compiled in place of the real assembly off Windows.
using System.Linq;
using System.Threading;
using Stubs;

namespace System.ServiceProcess;

enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message) { }
}

sealed class ServiceController : IDisposable
{
    readonly string name;
    public ServiceController(string name) { this.name = name; }

    public ServiceControllerStatus Status => (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Record(StubMachine.Read("services.txt"))[1]);

    public void Stop() => Set(ServiceControllerStatus.Stopped);
    public void Start() => Set(ServiceControllerStatus.Running);

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desired)
        {
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(250);
        }
    }

    public void Dispose() { }

    // As on Windows, a service that is not installed throws InvalidOperationException.
    string[] Record(string[][] services) =>
        services.FirstOrDefault(s => s[0].Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");

    void Set(ServiceControllerStatus status)
    {
        var services = StubMachine.Read("services.txt");
        Record(services)[1] = status.ToString();
        StubMachine.Write("services.txt", services);
    }
}
