using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using AutoMapper.Internal;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Helper;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using HttpConnectionProviderType = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.HttpConnectionProvider;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

/// <summary>
/// A connection pool and factory that reuses persistent connections per (host, port, transferType) partition.
/// Each partition maps to a unique target endpoint and transfer profile, so an idle connection
/// can be safely re-used on the next request without any identity mismatch risk.
///
/// Acts as the creation point for IHttpConnectionProvider instances — callers check out a provider,
/// use it, and check it back in. Callers never construct providers directly.
///
/// Two independent strategies coexist:
/// <list type="bullet">
///   <item><b>Secure</b> -- checkout/return pool with BouncyCastle TLS providers. Connection count derived from <see cref="ISynchronizationConfiguration"/>.</item>
///   <item><b>Native</b> -- per-key <see cref="System.Net.Http.HttpClient"/> with SocketsHttpHandler. HttpClient pools internally via MaxConnectionsPerServer.</item>
/// </list>
/// Every caller must check the return value -- NEVER assume the strategy.
/// </summary>
public class ConnectionPool : IConnectionPool
{
    private readonly ConcurrentDictionary<ConnectionPartitionKey, ConnectionPartition> _partitions;
    private readonly ConcurrentDictionary<ConnectionPartitionKey, NativePartition>     _nativePartitions;
    private readonly ConcurrentDictionary<ConnectionPartitionKey, SecurePartition>     _securePartitions;
    private readonly ISynchronizationConfiguration                                    _synchronizationConfiguration;
    private readonly bool                                                             _useSecureProvider;
    private          bool                                                             _disposed;

    /// <summary>Whether secure TLS connections should be used for this pool.</summary>
    public bool UseSecureProvider => _useSecureProvider;

    public ConnectionPool(ISynchronizationConfiguration synchronizationConfiguration)
    {
        _partitions         = new ConcurrentDictionary<ConnectionPartitionKey, ConnectionPartition>();
        _nativePartitions   = new ConcurrentDictionary<ConnectionPartitionKey, NativePartition>();
        _securePartitions   = new ConcurrentDictionary<ConnectionPartitionKey, SecurePartition>();
        _synchronizationConfiguration = synchronizationConfiguration;

        // Because && binds tighter than ||, the secure strategy applies on Windows NT with a major
        // version of 6 or lower, or whenever the configuration selects Secure. If the
        // configuration is null, the comparison is false and only the OS test decides.
        _useSecureProvider = Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major <= 6 || IRuntimeInfo.ConfigurationS?.HttpConnectionProvider == HttpConnectionProviderType.Secure;

        /* Raise the .NET ThreadPool minimum thread count so it can handle concurrent TLS handshakes & I/O completion. */
        if (_useSecureProvider)
        {
            // This only ever raises the worker minimum and leaves the I/O minimum as it is. For
            // example, a current minimum of 12 becomes 32, and 64 stays 64.
            ThreadPool.GetMinThreads(out var currentWorker, out var currentIo);
            var targetWorkerMinThreads = Math.Max(currentWorker, 32);

            ThreadPool.SetMinThreads(targetWorkerMinThreads, currentIo);
        }

        IRuntimeInfo.CentralLoggerS?.LogInformation("ConnectionPool initialized: UseSecureProvider={UseSecure}, OS={OSVersion}", _useSecureProvider, Environment.OSVersion);
    }

    /// <summary>
    /// Check out a connection for the given partition key.
    /// If an idle connection is available for this key it is re-used; otherwise a new connection is created.
    /// </summary>
    /// <param name="key">Partition key specifying host, port, and transfer type.</param>
    /// <param name="ct">Cancellation token for the async wait when the pool is at capacity.</param>
    /// <returns>A connection provider ready for use.</returns>
    public async Task<IHttpConnectionProvider> CheckoutAsync(ConnectionPartitionKey key, CancellationToken ct = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ConnectionPool));

        // Each key gets one partition, and its capacity is fixed when the partition is created.
        // The static lambda receives the pool as an argument, so it captures nothing. Under
        // contention the factory may run more than once, but only one partition is stored.
        var partition = _partitions.GetOrAdd(key, static (k, p) => new ConnectionPartition(p.GetMaxConnections(k.TransferType)), this);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Every successful wait must be matched by exactly one Return or Discard, or the slot is
        // lost for the life of the pool. A cancelled wait throws and holds no slot.
        await partition.Semaphore.WaitAsync(ct);
        // The elapsed time covers only the wait for a slot, not the creation of a provider.
        if (sw.ElapsedMilliseconds > 100)
            IRuntimeInfo.CentralLoggerS?.LogWarning(
                "ConnectionPool checkout waited {Elapsed}ms for partition {Host}:{Port}:{TransferType}",
                sw.ElapsedMilliseconds, key.Host, key.Port, key.TransferType);

        // ConcurrentBag gives no order, so any idle provider of this partition may come back.
        if (partition.IdleProviders.TryTake(out var provider))
            return provider;

        // The provider type depends only on the pool-wide flag, never on the key.
        return _useSecureProvider ? new SecureHttpConnectionProvider() : new NativeHttpConnectionProvider();
    }

    /// <summary>
    /// Return a connection to the pool after use.
    /// The connection becomes available for future checkout on the same partition.
    /// </summary>
    public void Return(ConnectionPartitionKey key, IHttpConnectionProvider provider)
    {
        // Partitions are removed only by Dispose. A provider returned after that is closed rather
        // than pooled, and there is no semaphore to release.
        if (!_partitions.TryGetValue(key, out var partition))
        {
            SafeDisconnect(provider);
            return;
        }

        // The provider is added before the slot is released, so a waiter woken by Release can find
        // it idle.
        partition.IdleProviders.Add(provider);
        partition.Semaphore.Release();
    }

    /// <summary>
    /// Discard a broken connection without returning it to the pool.
    /// Releases the semaphore slot so another caller can proceed.
    /// </summary>
    public void Discard(ConnectionPartitionKey key, IHttpConnectionProvider provider)
    {
        // The slot is freed but the bag stays unchanged, so a later checkout builds a new
        // provider.
        SafeDisconnect(provider);

        if (_partitions.TryGetValue(key, out var partition))
            partition.Semaphore.Release();
    }

    /// <summary>
    /// Close all idle connections for a partition.
    /// Semaphore slots are not released — in-flight callers hold them independently.
    /// </summary>
    public void DrainPartition(ConnectionPartitionKey key)
    {
        if (!_partitions.TryGetValue(key, out var partition))
            return;

        // Only idle providers are closed. Checked-out ones re-enter the bag through Return later.
        while (partition.IdleProviders.TryTake(out var provider))
            SafeDisconnect(provider);
    }

    /// <summary>Get or create a shared HttpClient for the given partition key.</summary>
    /// <param name="key">Partition key.</param>
    /// <param name="handlerFactory">Factory that creates the handler for a new partition.</param>
    public HttpClient GetOrCreateNativeClient(ConnectionPartitionKey key, Func<SocketsHttpHandler> handlerFactory)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ConnectionPool));

        // Only the factory of the call that adds the key builds the handler; later factories are
        // ignored.
        return _nativePartitions.GetOrAdd(key, _ => new NativePartition(handlerFactory())).Client;
    }

    /// <summary>Remove a native partition and defer disposal until active requests drain.</summary>
    public void DrainNativePartition(ConnectionPartitionKey key)
    {
        // Removing the key first means new calls build a fresh partition while the old one waits
        // out its delay.
        if (!_nativePartitions.TryRemove(key, out var partition))
            return;

        /* Defer disposal -- in-flight requests may still be using this handler. */
        _ = Task.Run(async () =>
        {
            // Requests on the old client must finish within this one-minute grace period; after it
            // the client and handler are disposed.
            await Task.Delay(TimeSpan.FromMinutes(1));
            partition.Dispose();
        });
    }

    /// <summary>Get or create a shared HttpClient for the given partition key.</summary>
    /// <param name="key">Partition key.</param>
    /// <param name="handlerFactory">Factory that creates the handler for a new partition.</param>
    public HttpClient GetOrCreateSecureClient(ConnectionPartitionKey key, Func<SocketsHttpHandler> handlerFactory)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ConnectionPool));

        return _securePartitions.GetOrAdd(key, _ => new SecurePartition(handlerFactory())).Client;
    }

    /// <summary>Remove a secure partition and defer disposal until active requests drain.</summary>
    public void DrainSecurePartition(ConnectionPartitionKey key)
    {
        if (!_securePartitions.TryRemove(key, out var partition))
            return;

        /* Defer disposal -- in-flight requests may still be using this handler. */
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(1));
            partition.Dispose();
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // From here on, CheckoutAsync and the GetOrCreate methods throw ObjectDisposedException.
        _disposed = true;

        foreach (var (_, partition) in _partitions)
        {
            while (partition.IdleProviders.TryTake(out var provider))
                SafeDisconnect(provider);

            partition.Semaphore.Dispose();
        }

        _partitions.Clear();

        foreach (var (_, native) in _nativePartitions)
            native.Dispose();

        _nativePartitions.Clear();

        foreach (var (_, secure) in _securePartitions)
            secure.Dispose();

        _securePartitions.Clear();
    }

    /// <summary>
    /// Semaphore capacity for a new partition. Download gets 20, or 8 with the secure provider. Any
    /// other type gets MaxParallelUpload + 3 under both strategies; for example, 5 gives 8.
    /// </summary>
    private int GetMaxConnections(FileTransferType transferType)
    {
        var maxParallel = transferType == FileTransferType.Download ? 20 :
            _synchronizationConfiguration.MaxParallelUpload + 3;

        /* Secure pool: cap download connections to TLS + thread budget. */
        if (!_useSecureProvider)
            return maxParallel;

        if (transferType != FileTransferType.Download)
            return maxParallel;

        return Math.Min(maxParallel, 8);
    }

    /// <summary>
    /// All exceptions are swallowed so that one failing provider cannot stop the drain and dispose
    /// loops.
    /// </summary>
    private static void SafeDisconnect(IHttpConnectionProvider provider)
    {
        try
        {
            provider.Disconnect();
        }
        catch
        {
            /* Best effort -- connection is being discarded. */
        }
    }

    /// <summary>A single partition for the secure pool with semaphore + idle providers.</summary>
    private sealed class ConnectionPartition
    {
        public SemaphoreSlim                      Semaphore    { get; }
        public ConcurrentBag<IHttpConnectionProvider> IdleProviders { get; } = new();

        public ConnectionPartition(int maxConnections)
        {
            // Initial count equals the maximum, so every slot starts free. Releasing more often
            // than slots were taken throws SemaphoreFullException.
            Semaphore    = new SemaphoreSlim(maxConnections, maxConnections);
        }
    }

    /// <summary>A native partition wrapping HttpClient + handler.</summary>
    private sealed class NativePartition : IDisposable
    {
        private readonly SocketsHttpHandler _handler;
        public HttpClient Client { get; }

        public NativePartition(SocketsHttpHandler handler)
        {
            _handler = handler;
            // The handler is not owned by the client. Dispose below frees it explicitly after the
            // client. With an infinite timeout, only the caller's cancellation limits a request.
            Client = new HttpClient(handler, disposeHandler: false)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        public void Dispose()
        {
            Client.Dispose();
            _handler.Dispose();
        }
    }

    /// <summary>A secure partition wrapping HttpClient + handler.</summary>
    private sealed class SecurePartition : IDisposable
    {
        private readonly SocketsHttpHandler _handler;
        public HttpClient Client { get; }

        public SecurePartition(SocketsHttpHandler handler)
        {
            _handler = handler;
            // The handler is not owned by the client. Dispose below frees it explicitly after the
            // client. With an infinite timeout, only the caller's cancellation limits a request.
            Client = new HttpClient(handler, disposeHandler: false)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        public void Dispose()
        {
            Client.Dispose();
            _handler.Dispose();
        }
    }
}
