// Stand-in for Windows' service control manager off Windows: a service is the file
// services/<name> under the current folder, holding the shell command that runs it.
using System.Diagnostics;

namespace System.ServiceProcess;

/// <summary>A service's state, with Windows' values.</summary>
internal enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}

/// <summary>Thrown when a wait for a service's state runs out, as on Windows.</summary>
internal sealed class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message)
    {
    }
}

/// <summary>
/// Starts and watches a service; it runs while the process that Start launched is alive.
/// </summary>
internal sealed class ServiceController : IDisposable
{
    public ServiceController(string name)
    {
        ServiceName = name;
    }

    public string ServiceName { get; }

    private string CommandFile => Path.Combine("services", ServiceName);

    private string PidFile => CommandFile + ".pid";

    public ServiceControllerStatus Status
    {
        get
        {
            if (!File.Exists(CommandFile))
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found.");
            }

            return File.Exists(PidFile) && IsAlive(int.Parse(File.ReadAllText(PidFile)))
                ? ServiceControllerStatus.Running
                : ServiceControllerStatus.Stopped;
        }
    }

    public static ServiceController[] GetServices()
    {
        return Directory.Exists("services")
            ? Directory.GetFiles("services").Where(file => !file.EndsWith(".pid")).Select(file => new ServiceController(Path.GetFileName(file))).ToArray()
            : [];
    }

    public void Start()
    {
        // A service has no console, so the command's input and output go nowhere unless it sends them elsewhere.
        var start = new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "exec </dev/null >/dev/null 2>&1; " + File.ReadAllText(CommandFile) } };
        using var process = Process.Start(start);
        File.WriteAllText(PidFile, process.Id.ToString());
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var giveUp = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow >= giveUp)
            {
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            }

            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
    }

    private static bool IsAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
