/*
 * Turns the sync progress snapshots published by InitialStoreSyncProgressService into bindable
 * text, visibility and progress values for the UI. The constructor takes the service's current
 * snapshot and subscribes to its Changed event. Each change is moved onto the
 * SynchronizationContext captured at construction, replaces the single _progress field, and raises
 * PropertyChanged for every bindable property. Every property is computed on read from that field,
 * and a null snapshot means there is nothing to show. Dispose unsubscribes, and DismissFailure
 * forwards to the service only while a failure or retry is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SelmeBex.Services.Synchronization;
using Microsoft.UI.Xaml;
namespace SelmeBex.ViewModels;
public sealed class InitialStoreSyncProgressViewModel:INotifyPropertyChanged,IDisposable{private const int ErrorReasonLimit=140;
/// <summary>
/// _progress is the only state the properties read; null hides the whole panel. _disposed stops
/// posted updates that arrive after Dispose.
/// </summary>
private const int FailedSourcesLimit=3;private readonly InitialStoreSyncProgressService _progressService;private readonly SynchronizationContext? _uiContext;private InitialStoreSyncProgressSnapshot? _progress;private bool _disposed;
/// <summary>
/// Construct this on the UI thread, because the context captured here is where later updates are
/// posted. If no context is current, updates run on whatever thread raises Changed.
/// </summary>
public InitialStoreSyncProgressViewModel(InitialStoreSyncProgressService progressService){_progressService=progressService;_uiContext=SynchronizationContext.Current;_progress=progressService.Current;_progressService.Changed+=ProgressService_Changed;}
public event PropertyChangedEventHandler? PropertyChanged;public Visibility Visibility=>_progress is null?Visibility.Collapsed:Visibility.Visible;
/// <summary>
/// IsIndeterminate is fixed at false. The loading indicator is hidden during an access failure even
/// while the state is Running, so the access error shows in its place.
/// </summary>
public bool IsLoading=>_progress?.State==InitialStoreSyncProgressState.Running;public bool IsIndeterminate=>false;public Visibility LoadingVisibility=>IsLoading&&!HasAccessFailure?Visibility.Visible:Visibility.Collapsed;public bool HasAccessFailure=>_progress?.HasAccessFailure==true;public Visibility AccessErrorVisibility=>HasAccessFailure?Visibility.Visible:Visibility.Collapsed;
/// <summary>
/// A null snapshot gives a null state, which fails the pattern, so the warning stays collapsed.
/// </summary>
public Visibility NonAccessWarningVisibility=>!HasAccessFailure&&_progress?.State is InitialStoreSyncProgressState.Failed or InitialStoreSyncProgressState.RetryScheduled?Visibility.Visible:Visibility.Collapsed;
public Visibility ErrorVisibility=>_progress?.State==InitialStoreSyncProgressState.Failed?Visibility.Visible:Visibility.Collapsed;public Visibility RetryVisibility=>_progress?.State==InitialStoreSyncProgressState.RetryScheduled?Visibility.Visible:Visibility.Collapsed;
/// <summary>
/// A null snapshot, Waiting and Running all fall to the default arm and show LoadingText.
/// </summary>
public string Title=>_progress?.State switch{InitialStoreSyncProgressState.Failed=>$"Не удалось загрузить данные с {MarketplaceShortName}",InitialStoreSyncProgressState.RetryScheduled=>$"{LoadingText} продолжится автоматически",InitialStoreSyncProgressState.Completed=>"Основные данные готовы",_=>LoadingText};
/// <summary>
/// When the store and marketplace names match after trimming and ignoring case, only the store name
/// is shown. For example, "Shop" and " shop " give "Shop", while "Shop" and "Market" give "Shop ·
/// Market".
/// </summary>
public Visibility StoreTextVisibility=>StoreRows.Count>0?Visibility.Collapsed:Visibility.Visible;public string StoreText=>_progress is { } progress?progress.StoreName.Trim().Equals(progress.MarketplaceName.Trim(),StringComparison.OrdinalIgnoreCase)?progress.StoreName:$"{progress.StoreName} · {progress.MarketplaceName}":"";
/// <summary>
/// Example: 3 ready of 5, current source "Orders" and one failure gives "Готово 3 из 5 · Orders ·
/// Не обновлены: …". The current-source and failure parts are omitted when empty or zero.
/// </summary>
public string ProgressText=>_progress is { } progress?$"Готово {progress.ReadySourceCount} из {progress.ExpectedSourceCount}"
+(progress.CurrentSource.Length>0?$" · {progress.CurrentSource}":"")
+(progress.FailedSourceCount>0?$" · Не обновлены: {FailedSourcesText(progress)}":""):"";
public string FreshnessText=>_progress?.UpdatedAt is { } updatedAt?$"Данные от {updatedAt.ToLocalTime():dd.MM.yyyy HH:mm}. Сохранённые данные доступны.":"Проверяем актуальность сохранённых данных.";
public string BackgroundText=>_progress is { BackgroundSources: { Count: > 0 } background}?$"В фоне: {string.Join("; ",background.Select(source=>$"{source.StoreName} · {source.Source}: {SourceStateText(source)}"))}":"";
public Visibility BackgroundVisibility=>BackgroundText.Length>0?Visibility.Visible:Visibility.Collapsed;
/// <summary>
/// Only Running, Queued, Failed and RetryScheduled get their own labels. Any other state reads as
/// done. The retry time is shown in local HH:mm only when NextRetryAt is set.
/// </summary>
private static string SourceStateText(ApiSynchronizationStatus source)=>source.State switch{ApiSynchronizationState.Running=>"загрузка",ApiSynchronizationState.Queued=>"ожидает",ApiSynchronizationState.Failed=>"ошибка. "+ShortErrorReason(source.Message),ApiSynchronizationState.RetryScheduled=>source.NextRetryAt is { } retryAt?$"повтор после {retryAt.ToLocalTime():HH:mm}. {ShortErrorReason(source.Message)}":"повтор назначен. "+ShortErrorReason(source.Message),_=>"готово"};
/// <summary>
/// Example: a 200-character message becomes its first 140 characters, trailing whitespace trimmed,
/// plus "…". Unlike ErrorReason, it does not trim leading space or add a period.
/// </summary>
private static string ShortErrorReason(string message)=>message.Length<=ErrorReasonLimit?message:message[..ErrorReasonLimit].TrimEnd()+"…";
/// <summary>
/// Failed adds token advice. RetryScheduled adds either a subscription note, when the failure
/// policy classifies the error that way, or an auto-retry note. Other states return "", which
/// collapses HintVisibility.
/// </summary>
public string HintText=>_progress switch{{State:InitialStoreSyncProgressState.Failed} progress=>$"{ErrorReason(progress)}Проверьте токен магазина в настройках и повторите подключение.",
{State:InitialStoreSyncProgressState.RetryScheduled} progress=>$"{ErrorReason(progress)}{(ApiSynchronizationFailurePolicy.IsSubscriptionLimit(progress.ErrorMessage)?"Эти данные маркетплейс отдаёт только по подписке; остальные разделы работают.":"Повторим автоматически. Сохранённые данные уже доступны.")}",_=>""};
/// <summary>
/// The result is empty or ends in ". " so the following sentence reads separately. A truncated
/// reason ends "…. ", and one already ending in '.' gets only a space.
/// </summary>
private static string ErrorReason(InitialStoreSyncProgressSnapshot progress){var reason=progress.ErrorMessage.Trim();if(reason.Length==0)return "";if(reason.Length>ErrorReasonLimit)reason=reason[..ErrorReasonLimit].TrimEnd()+"…";return reason.EndsWith('.')?reason+" ":reason+". ";}
/// <summary>
/// Prefers the FailedSources list, falls back to the single FailedSource, and otherwise shows only
/// the count. Example: five names give the first three and "и ещё 2".
/// </summary>
private static string FailedSourcesText(InitialStoreSyncProgressSnapshot progress){var sources=progress.FailedSources.Count>0?progress.FailedSources:progress.FailedSource.Length>0?new[] { progress.FailedSource }:Array.Empty<string>();if(sources.Count==0)return $"источников {progress.FailedSourceCount}";return sources.Count<=FailedSourcesLimit?string.Join(", ",sources):$"{string.Join(", ",sources.Take(FailedSourcesLimit))} и ещё {sources.Count-FailedSourcesLimit}";}
public Visibility HintVisibility=>string.IsNullOrWhiteSpace(HintText)?Visibility.Collapsed:Visibility.Visible;
/// <summary>
/// Reads as 0 when there is no snapshot.
/// </summary>
public double ProgressValue=>_progress?.ProgressPercent??0;
/// <summary>
/// Rows appear only for two or more stores; a single store uses the overall bar. A new array is
/// built on every read, including each visibility check. A row counts as loading while Waiting or
/// Running.
/// </summary>
public IReadOnlyList<InitialStoreSyncStoreRow> StoreRows=>_progress is not { Stores: { Count: >=2} stores}?Array.Empty<InitialStoreSyncStoreRow>():stores.Select(store=>new InitialStoreSyncStoreRow{Title=$"{store.StoreName} · {store.MarketplaceName}",
StatusText=StoreStatusText(store),ProgressValue=store.ProgressPercent,IsLoading=store.State is InitialStoreSyncProgressState.Waiting or InitialStoreSyncProgressState.Running}).ToArray();
public Visibility StoreRowsVisibility=>StoreRows.Count>0?Visibility.Visible:Visibility.Collapsed;
public Visibility OverallProgressVisibility=>StoreRows.Count>0?Visibility.Collapsed:Visibility.Visible;
/// <summary>
/// Unlike ProgressText, this lists all failed sources without a limit and adds the local update
/// time.
/// </summary>
private static string StoreStatusText(InitialStoreSyncStoreProgress store)=>$"Готово {store.ReadySourceCount}/{store.ExpectedSourceCount}"
+(store.CurrentSource.Length>0?$" · {store.CurrentSource}":"")
+(store.FailedSourceCount>0?$" · Не обновлены: {string.Join(", ",store.FailedSources)}":"")
+(store.UpdatedAt is { } updatedAt?$" · {updatedAt.ToLocalTime():dd.MM HH:mm}":"");
/// <summary>
/// Arms are tested in order, so an access failure overrides every state. A Running message that
/// starts with the ad-reload prefix has that prefix replaced by LoadingText, keeping the rest.
/// Other Running cases fall to LoadingText.
/// </summary>
public string CompactText=>_progress switch
{null=>"",
{HasAccessFailure:true}=>"Ошибка доступа к API",
{State:InitialStoreSyncProgressState.Waiting}=>LoadingText,
{State:InitialStoreSyncProgressState.Running,CurrentMessage:{Length:>0} message} when message.StartsWith("Дозагрузка рекламы",StringComparison.Ordinal)=>LoadingText+message["Дозагрузка рекламы".Length..],
{State:InitialStoreSyncProgressState.Failed}=>$"Ошибка загрузки с {MarketplaceShortName}",
{State:InitialStoreSyncProgressState.RetryScheduled}=>$"{LoadingText} продолжится",
{State:InitialStoreSyncProgressState.Completed}=>"Данные готовы",
_=>LoadingText};
public void DismissFailure(){if(_progress?.State is InitialStoreSyncProgressState.Failed or InitialStoreSyncProgressState.RetryScheduled)_progressService.Dismiss();}
/// <summary>
/// Dispose can be called repeatedly. The handler posts asynchronously when raised off the captured
/// context, so the update may run after Dispose.
/// </summary>
public void Dispose(){if(_disposed)return;_disposed=true;_progressService.Changed-=ProgressService_Changed;}private void ProgressService_Changed(object? sender,InitialStoreSyncProgressChangedEventArgs args){if(_uiContext is not null&&!ReferenceEquals(SynchronizationContext.Current,_uiContext)){_uiContext.Post(_=>UpdateFromUi(args),null);return;}UpdateFromUi(args);}
/// <summary>
/// The _disposed check drops posted updates that arrive late. A new bindable property must also be
/// raised in NotifyAll, or bindings will not refresh.
/// </summary>
private void UpdateFromUi(InitialStoreSyncProgressChangedEventArgs args){if(_disposed)return;_progress=args.Progress;NotifyAll();}private void NotifyAll(){OnPropertyChanged(nameof(Visibility));OnPropertyChanged(nameof(IsLoading));OnPropertyChanged(nameof(IsIndeterminate));OnPropertyChanged(nameof(LoadingVisibility));OnPropertyChanged(nameof(HasAccessFailure));OnPropertyChanged(nameof(AccessErrorVisibility));OnPropertyChanged(nameof(NonAccessWarningVisibility));OnPropertyChanged(nameof(ErrorVisibility));OnPropertyChanged(nameof(RetryVisibility));OnPropertyChanged(nameof(Title));OnPropertyChanged(nameof(StoreText));OnPropertyChanged(nameof(StoreTextVisibility));OnPropertyChanged(nameof(ProgressText));OnPropertyChanged(nameof(FreshnessText));OnPropertyChanged(nameof(BackgroundText));OnPropertyChanged(nameof(BackgroundVisibility));OnPropertyChanged(nameof(HintText));OnPropertyChanged(nameof(HintVisibility));OnPropertyChanged(nameof(ProgressValue));OnPropertyChanged(nameof(StoreRows));OnPropertyChanged(nameof(StoreRowsVisibility));OnPropertyChanged(nameof(OverallProgressVisibility));OnPropertyChanged(nameof(CompactText));}
private string LoadingText=>_progress is null?"Загрузка данных":$"Загрузка данных с {MarketplaceShortName}";
/// <summary>
/// MarketplaceName may list several names separated by commas. Empty entries are dropped, the rest
/// are trimmed and shortened, then joined with " и ". With no snapshot the result is "".
/// </summary>
private string MarketplaceShortName=>string.Join(" и ",(_progress?.MarketplaceName??"").Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).Select(ResolveMarketplaceShortName));
/// <summary>
/// Two known names map case-insensitively to fixed short labels; any other name passes through
/// unchanged.
/// </summary>
private static string ResolveMarketplaceShortName(string marketplaceName)=>
marketplaceName.Equals("Wildberries",StringComparison.OrdinalIgnoreCase)?"WB":
marketplaceName.Equals("Ozon",StringComparison.OrdinalIgnoreCase)?"Ozon":marketplaceName;
private void OnPropertyChanged([CallerMemberName] string? propertyName=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(propertyName));}
