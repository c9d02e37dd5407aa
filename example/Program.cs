using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Example;

// The example host: reads one command a line from standard input and drives the plug-in with it.
// The plug-in's log goes to standard error, so standard output holds only the results.
using var loggers = LoggerFactory.Create(logging => logging.AddConsole(
    options => options.LogToStandardErrorThreshold = LogLevel.Trace));
var host = new ExampleHost(ExampleHost.LoadSettings(args), Console.Out, loggers);
while (Console.ReadLine() is { } line)
{
    if (!string.IsNullOrWhiteSpace(line))
    {
        await host.RunAsync(line.Trim(), CancellationToken.None);
    }
}
