/*
 * Runs a handler for each event of one type that arrives on an event-bus topic. StartAsync builds
 * a dataflow ActionBlock that calls the operation for up to numOfParallel events at once, hands
 * that block to the bus as the subscriber, and marks the component Started. StopAsync asks the bus
 * to drop the link for the same block and topic. Exceptions from the operation are logged and
 * swallowed inside the block, so a failing event does not fault the ActionBlock.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Sytetor.Backup.Desktop.EventDispatcher.TPL
{
  public class TPLConsumer<TEvent> : ComponentBase<ICommonContext>, IConsumer<TEvent> where TEvent : class, IEvent
  {
    private readonly IEventBus _eventBus;
    private ActionBlock<IEvent>? _consumerBlock;
    private string? _topic;
    public TPLConsumer(ILifetimeScope lifetimeScope, IEventBus eventBus) : base(lifetimeScope)
    {
      _eventBus = eventBus;
    }

    public async Task StartAsync(string topic, int numOfParallel, Func<TEvent, Task> operation)
    {
      // A repeated call while Started returns at once, so the first topic and operation stay in
      // effect.
      if (Status == ComponentStatus.Started)
      {
        return;
      }

      // The handler awaits the task from operation, so both synchronous and asynchronous
      // exceptions reach the catch.
      _consumerBlock = new ActionBlock<IEvent>(
         async e =>
         {
           try
           {
             // The as-cast yields null for events that are not TEvent; TPLEventBus filters the
             // subscription link on TEvent before events reach this block.
             await operation((e as TEvent)!);
           }
           catch (Exception ex)
           {
             Logger.LogError(ex, "Handling of an event ({EventTypeName}) is failed!", typeof(TEvent).Name);
           }
         },
         new ExecutionDataflowBlockOptions()
         {
           MaxDegreeOfParallelism = numOfParallel,
         });

      // Kept so StopAsync can unsubscribe from the same topic.
      _topic = topic;

      await _eventBus.SubscribeTopicAsync<TEvent>(topic, _consumerBlock);

      // Set only after subscribing succeeds; if SubscribeTopicAsync throws, as TPLEventBus does
      // for an unknown topic, the status stays unchanged.
      Status = ComponentStatus.Started;
    }

    public async Task StopAsync()
    {
      if (_consumerBlock is not null && Status == ComponentStatus.Started)
      {
        await _eventBus!.UnSubscribeTopicAsync<TEvent>(_topic!, _consumerBlock); //Consumer is Unsubcribed                            
      }
      // Reached even when the consumer never started.
      Status = ComponentStatus.Stopped;
    }
  }
}
