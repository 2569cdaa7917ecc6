/*
 * Hosts the ASP.NET Core web API as a single-instance process. Main claims a named mutex built
 * from the entry assembly name, and a second instance prints an error and exits. StartAsync builds
 * an Autofac-backed host with Serilog on localhost port 6799, and Main blocks until it ends.
 * StopAsync and RestartAsync act on the static host, lifetime and cancellation sources set by Main
 * and StartAsync.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sytetor.Backup.Desktop.APIService;
using Sytetor.Backup.Desktop.ApplicationManager;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using Serilog;
using System;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.APIService;

public class Program
{
    private static IHost _host;
    private static string[] _args;
    private static CancellationTokenSource _mainCancellationTokenSource;
    private static CancellationTokenSource _cancellationTokenSource;
    private static IHostApplicationLifetime _hostApplicationLifetime;

    public static void Main(string[] args)
    {
        var appName = Assembly.GetEntryAssembly()?.GetName().Name;

        // createdNew is false when a mutex with this name already exists, which marks another
        // running instance.
        using var mutex = new Mutex(true, appName + "_singleton", out var createdNew);

        if (createdNew)
        {
            _args = args;

            _mainCancellationTokenSource = new CancellationTokenSource();
            try
            {
                // Wait blocks Main until the host run ends; cancelling
                // _mainCancellationTokenSource in StopAsync makes it throw
                // OperationCanceledException instead.
                StartAsync().Wait(_mainCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Environment.Exit(1);
            }
        }
        else
        {
            Console.Error.WriteLine(appName + " is already running.");
            Environment.Exit(1);
        }

        Environment.Exit(1);
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
       Host.CreateDefaultBuilder(args)
           .UseServiceProviderFactory(new AutofacServiceProviderFactory())
           .ConfigureWebHostDefaults(webBuilder => { webBuilder.UseStartup<Startup>().UseUrls("http://localhost:6799"); })
    ;

    public static async Task StartAsync()
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _host = CreateHostBuilder(_args).UseSerilog().Build();
        // Kept so StopAsync can ask the running host to shut down.
        _hostApplicationLifetime = _host?.Services.GetService(typeof(IHostApplicationLifetime)) as IHostApplicationLifetime;
        await _host.RunAsync(_cancellationTokenSource.Token);
    }

    public static async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    public static async Task StopAsync(bool exitApplication = true)
    {
        // Cancelling this token ends the RunAsync call awaited in StartAsync.
        _cancellationTokenSource?.Cancel();
        _hostApplicationLifetime?.StopApplication();
        await (_host?.StopAsync() ?? Task.CompletedTask);
        // Passing false stops only the host and leaves the process running.
        if (exitApplication == true)
        {
            _mainCancellationTokenSource.Cancel();
            Environment.Exit(1);
        }
    }
}
