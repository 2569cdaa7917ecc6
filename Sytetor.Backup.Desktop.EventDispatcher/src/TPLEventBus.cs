/*
 * Implements an in-process publish/subscribe bus on TPL Dataflow, keyed by topic name. Each topic
 * is a BufferBlock that accepts published events in order, linked to a BroadcastBlock that hands a
 * clone of each event to every linked subscriber block. Subscribers are linked with a type filter,
 * and their link handles are stored per subscriber object so unsubscribing can dispose them. A
 * topic must be created before subscribing or publishing to it.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Sytetor.Backup.Desktop.EventDispatcher.TPL
{
  public class TPLEventBus : IEventBus, IPublisher
  {

    private readonly ILifetimeScope _lifetimeScope;
    private ILogger? _logger;

    private readonly ConcurrentDictionary<string, int> _counter = new();
    /// <summary>
    /// Item1 receives publishes; Item2 feeds the subscribers.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ITargetBlock<IEvent>, ISourceBlock<IEvent>)> _eventQueueMap;
    /// <summary>
    /// Keyed by the subscriber block itself, so a block subscribed twice keeps only its latest link
    /// handle.
    /// </summary>
    private readonly ConcurrentDictionary<object, IDisposable> _links;
    private readonly CancellationTokenSource _cts;

    public TPLEventBus(ILifetimeScope lifetimeScope)
    {
      _lifetimeScope = lifetimeScope;
      _links = new ConcurrentDictionary<object, IDisposable>();
      _eventQueueMap = new ConcurrentDictionary<string, (ITargetBlock<IEvent>, ISourceBlock<IEvent>)>();
      _cts = new CancellationTokenSource();
    }

    /// <summary>
    /// Resolved on first use as ILogger of the runtime type, then cached.
    /// </summary>
    public ILogger Logger => _logger ?? (_logger = (ILogger)_lifetimeScope.Resolve(typeof(ILogger<>).MakeGenericType(GetType())));

    public Task<bool> CreateTopicAsync<TEvent>(string topicName) where TEvent : IEvent
    {
      // An existing name yields false and leaves that topic's blocks and subscriptions untouched.
      if (_eventQueueMap.ContainsKey(topicName))
      {
        return Task.FromResult(false);
      }

      var target = new BufferBlock<IEvent>(new()
      {
        CancellationToken = _cts.Token,
        EnsureOrdered = true,
      });

      // BroadcastBlock calls this when offering a message to each target, so each subscriber gets
      // its own copy.
      Func<IEvent, IEvent> cloneFn = (e) =>
      {
        return e.Clone();
      };

      // BroadcastBlock holds only its most recent message, so a target that postpones an offer can
      // miss earlier ones.
      var source = new BroadcastBlock<IEvent>(cloneFn, new() { CancellationToken = _cts.Token });

      // PropagateCompletion makes the broadcast block complete after the buffer, once
      // DeleteTopicAsync completes the buffer.
      target.LinkTo(
          source,
          new DataflowLinkOptions { Append = true, PropagateCompletion = true });


      _eventQueueMap[topicName] = (target, source);


      return Task.FromResult(true);
    }

    public Task DeleteTopicAsync(string topicName)
    {

      if (_eventQueueMap.TryRemove((topicName), out var removedQueue))
      {
        // Completion flows to the broadcast block and, through the subscriber links, which also
        // propagate completion, to subscriber blocks still linked.
        removedQueue.Item1.Complete();
      }

      return Task.CompletedTask;
    }

    public Task SubscribeTopicAsync<TEvent>(string topicName, object consumerData) where TEvent : IEvent
    {
      if (!_eventQueueMap.ContainsKey(topicName))
      {
        throw new Exception("Event queue not found: " + topicName);
      }


      // The predicate offers this subscriber only TEvent instances; other messages bypass it.
      IDisposable link = _eventQueueMap[topicName].Item2.LinkTo(
          (consumerData as ITargetBlock<IEvent>)!,
          new DataflowLinkOptions { Append = true, PropagateCompletion = true },
          (e) => e is TEvent);

      _links[consumerData] = link;

      return Task.CompletedTask;
    }

    public Task UnSubscribeTopicAsync<TEvent>(string topicName, object consumerData) where TEvent : IEvent
    {
      // The link is found by consumerData alone, and topicName is not consulted; an unknown
      // consumer is ignored.
      if (_links.TryRemove(consumerData, out var link))
      {
        link.Dispose(); // it unlinks the link
      }

      return Task.CompletedTask;
    }

    public async Task PublishAsync<TEvent>(TEvent @event, string topicName, Action<Exception>? onError = null) where TEvent : IEvent
    {
      try
      {
        if (!_eventQueueMap.TryGetValue(topicName, out var queue))
        {
          throw new Exception("Event queue not found: " + topicName);
        }

        // False means the buffer declined the event, for example once it has completed.
        if (!await queue.Item1.SendAsync(@event, _cts.Token))
        {
          throw new Exception("Event is declined by the queue: " + topicName);
        }
      }
      catch (Exception ex) when (onError is not null)
      {
        // Without onError the filter fails, so exceptions reach the caller instead.
        onError(ex);
      }
    }

    public void ClearMessages()
    {
      // For each topic, the broadcast block is cleared first, then the buffer.
      foreach (var queue in _eventQueueMap.Keys)
      {
        ClearMessages(_eventQueueMap[queue].Item2);
        ClearMessages(_eventQueueMap[queue].Item1);
      }
    }

    private static void ClearMessages(IDataflowBlock dataflowBlock)
    {
      // Reflection reads the block's non-public _source object and empties its _messages queue; if
      // either field is absent, the null-conditional chain skips the step.
      var source = dataflowBlock.GetType().GetField("_source", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(dataflowBlock);
      (source?.GetType().GetField("_messages", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(source) as Queue<IEvent>)?.Clear();

      var currentMessageField = source?.GetType().GetField("_currentMessage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
      currentMessageField?.GetValue(source)
     ;

      // On the same inner object, nulling _currentMessage drops the single held message wherever
      // that field exists.
      currentMessageField?.SetValue(source, null);
    }
  }
}
