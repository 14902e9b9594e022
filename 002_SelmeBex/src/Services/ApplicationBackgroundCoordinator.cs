/*
 * Runs marketplace sync in the background. After one initial discovery, the scheduler runs
 * alongside two discovery loops: one every minute and one woken by analytics queue events. Start
 * launches this once. DisposeAsync unhooks the event, cancels, stops shared operations, awaits the
 * run and then disposes the owned services.
 */
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Synchronization;
using System.Threading;
using System.Threading.Channels;
namespace SelmeBex.Services;public sealed class ApplicationBackgroundCoordinator:IAsyncDisposable{private readonly MarketplaceSyncJobExecutor _executor;private readonly SyncWorkScheduler _scheduler;private readonly MarketplaceAnalyticsStore _queue;private readonly TimeProvider _clock;private readonly IReadOnlyList<IDisposable> _ownedServices;private readonly Func<Task> _stopSharedOperations;private readonly CancellationTokenSource _cancellation=new();private readonly Channel<bool> _signals;private Task? _run;public ApplicationBackgroundCoordinator(MarketplaceSyncJobExecutor executor,SyncWorkScheduler scheduler,MarketplaceAnalyticsStore queue,TimeProvider clock,IReadOnlyList<IDisposable> ownedServices,Func<Task> stopSharedOperations){_executor=executor;_scheduler=scheduler;_queue=queue;_clock=clock;_ownedServices=ownedServices;_stopSharedOperations=stopSharedOperations;_signals=Channel.CreateBounded<bool>(new BoundedChannelOptions(1){FullMode=BoundedChannelFullMode.DropWrite});executor.Attach(scheduler);queue.WorkQueued+=OnWorkQueued;}
private void OnWorkQueued()=>_signals.Writer.TryWrite(true);
/// <summary>
/// Later calls do nothing once _run is set.
/// </summary>
public void Start(){if(_run==null)_run=Task.Run(()=>RunAsync(_cancellation.Token));}
private async Task RunAsync(CancellationToken token){await _executor.DiscoverAsync(token);await Task.WhenAll(_scheduler.RunAsync(token),DiscoverDueAsync(token),DiscoverQueuedAsync(token));}
private async Task DiscoverDueAsync(CancellationToken token){using var timer=new PeriodicTimer(TimeSpan.FromMinutes(1),_clock);while(await timer.WaitForNextTickAsync(token))await _executor.DiscoverAsync(token);}
/// <summary>
/// Signals that arrive during a discovery leave one item behind, so exactly one more pass follows
/// however many events fired.
/// </summary>
private async Task DiscoverQueuedAsync(CancellationToken token){while(await _signals.Reader.WaitToReadAsync(token)){while(_signals.Reader.TryRead(out _)){}await _executor.DiscoverQueueAsync(token);}}
public async ValueTask DisposeAsync(){_queue.WorkQueued-=OnWorkQueued;_cancellation.Cancel();//Stop first so idle shared bases cannot claim new active jobs; a running granular chunk finishes before its host is disposed.
// OperationCanceledException from the cancelled loops is expected and swallowed; owned services
// and the token source are disposed in finally even if stopping throws something else.
try{await _stopSharedOperations();if(_run!=null)await _run;}catch(OperationCanceledException){}finally{foreach(var service in _ownedServices)service.Dispose();_cancellation.Dispose();}}}
