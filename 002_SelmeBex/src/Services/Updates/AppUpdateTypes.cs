/*
 * Keeps the application's self-update state and publishes it as immutable snapshots through
 * Changed. Each check verifies the installed files, reads the cached signed policy, asks the feed
 * for a newer release, restores or discards a staged package from the pending store, and may start
 * a background download. Every method that reads or changes _available, _preparedRun, _attempted
 * or _intact does so while holding the single-permit _operation semaphore. CheckAsync and
 * DownloadOrInstallAsync skip when that permit is taken, while the background PrepareAsync waits
 * for it. Start begins an hourly loop, and DisposeAsync cancels it and waits for in-flight work.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

public sealed record AppUpdateSnapshot(bool CanRunWork, bool Busy, bool Repair, bool Required, string Message, string? AvailableVersion = null, double Progress = 0.0, bool ReadyToInstall = false);

public sealed class AppUpdateCoordinator : IAsyncDisposable
{
	private readonly UpdateFeedClient _feed;

	private readonly SignedUpdateVerifier _signatures;

	private readonly InstallationVerifier _installation;

	private readonly UpdatePackageStager _stager;

	private readonly IUpdateLauncher _launcher;

	private readonly PendingUpdateStore _pending;

	private readonly UpdatePaths _paths;

	private readonly string _directory;

	private readonly string _version;

	private readonly bool _allowDeveloperBuild;

	private readonly CancellationTokenSource _stop = new CancellationTokenSource();

	private readonly SemaphoreSlim _operation = new SemaphoreSlim(1, 1);

	/// <summary>
	/// The first snapshot blocks work and shows a busy state until the first check publishes a real
	/// one.
	/// </summary>
	private AppUpdateSnapshot _snapshot = new AppUpdateSnapshot(CanRunWork: false, Busy: true, Repair: false, Required: false, "Проверяем приложение…");

	private AvailableUpdate? _available;

	/// <summary>
	/// Holds the id of a run whose staged files passed verification and can be launched; null means
	/// nothing is ready.
	/// </summary>
	private Guid? _preparedRun;

	private Task? _loop;

	private Task? _download;

	private bool _intact;

	private bool _shellReady;

	/// <summary>
	/// True when the pending store records a launch for the matching run; this stops further
	/// automatic downloads and shows the failure message.
	/// </summary>
	private bool _attempted;

	/// <summary>
	/// The snapshot is written from background tasks, so it is read with Volatile.
	/// </summary>
	public AppUpdateSnapshot Snapshot => Volatile.Read(in _snapshot);

	internal Task BackgroundDownload => _download ?? Task.CompletedTask;

	public event Action<AppUpdateSnapshot>? Changed;

	public AppUpdateCoordinator(UpdateFeedClient feed, SignedUpdateVerifier signatures, InstallationVerifier installation, UpdatePackageStager stager, IUpdateLauncher launcher, UpdatePaths paths, string directory, string version, bool allowDeveloperBuild)
	{
		_feed = feed;
		_signatures = signatures;
		_installation = installation;
		_stager = stager;
		_launcher = launcher;
		_paths = paths;
		_directory = directory;
		_version = version;
		_allowDeveloperBuild = allowDeveloperBuild;
		_pending = new PendingUpdateStore(paths, signatures);
	}

	public void Start()
	{
		if (_loop == null)
		{
			// A second call does nothing once the loop task exists.
			_loop = Task.Run(RunAsync);
		}
	}

	public void MarkShellReady()
	{
		_shellReady = true;
		AcknowledgeStartup();
	}

	private async Task RunAsync()
	{
		try
		{
			await CheckAsync();
			using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromHours(1.0));
			while (await timer.WaitForNextTickAsync(_stop.Token))
			{
				await CheckAsync();
			}
		}
		catch (OperationCanceledException) when (_stop.IsCancellationRequested)
		{
		}
	}

	public async Task CheckAsync()
	{
		// A zero timeout returns false at once if another operation holds the permit, so an
		// overlapping check is skipped instead of queued.
		if (!(await _operation.WaitAsync(0, _stop.Token)))
		{
			return;
		}
		try
		{
			string? checkError = null;
			Set(Snapshot with
			{
				Busy = true,
				Message = "Проверяем обновления…"
			});
			try
			{
				string inventoryPath = Path.Combine(_directory, UpdatePackagePolicy.InventoryFile);
				// Developer builds without an inventory file skip verification and count as
				// intact; otherwise a failed verification switches the snapshot to repair mode.
				if (!_allowDeveloperBuild || File.Exists(inventoryPath))
				{
					await _installation.VerifyAsync(_directory, _version, null, _stop.Token);
				}
				_intact = true;
				AcknowledgeStartup();
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is CryptographicException)
			{
				_intact = false;
				Set(Snapshot with
				{
					CanRunWork = false,
					Repair = true,
					Message = "Файлы приложения повреждены. Восстановите установку."
				});
			}
			string policy = Path.Combine(_paths.Root, "Updates", "policy.manifest.json");
			if (File.Exists(policy))
			{
				try
				{
					UpdatePaths.RejectLinks(policy);
					if (new FileInfo(policy).Length > UpdatePackagePolicy.MaxManifestSize)
					{
						throw new InvalidDataException("Некорректная политика обновлений.");
					}
					byte[] policyBytes = await File.ReadAllBytesAsync(policy, _stop.Token);
					SignedRelease signedRelease = _signatures.ReadRelease(policyBytes, "stable", "x64", _version);
					// A cached policy is adopted when it is newer than the running version, or
					// when the installation is damaged, even at the same version, so a repair can
					// reinstall it.
					if (!_intact || UpdatePackagePolicy.ParseVersion(signedRelease.Version) > UpdatePackagePolicy.ParseVersion(_version))
					{
						_available = new AvailableUpdate(signedRelease, policyBytes);
					}
				}
				catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
				{
				}
			}
			// After a successful verification, a cached update that is not newer than the running
			// version is dropped.
			if (_intact && _available != null && UpdatePackagePolicy.ParseVersion(_available.Release.Version) <= UpdatePackagePolicy.ParseVersion(_version))
			{
				_available = null;
				_preparedRun = null;
			}
			try
			{
				AvailableUpdate availableUpdate = await _feed.CheckAsync(_version, !_intact, _stop.Token);
				if (availableUpdate != null)
				{
					// A feed result older than the cached policy is rejected. So is one at the
					// same version with an earlier ReleasedAt, or one that drops the required
					// flag. The InvalidDataException is caught below as a check error, and the
					// cached update is kept.
					if (_available != null && UpdatePackagePolicy.ParseVersion(availableUpdate.Release.Version) < UpdatePackagePolicy.ParseVersion(_available.Release.Version))
					{
						throw new InvalidDataException("Сервер вернул устаревшее обновление.");
					}
					if (_available != null && UpdatePackagePolicy.ParseVersion(availableUpdate.Release.Version) == UpdatePackagePolicy.ParseVersion(_available.Release.Version) && (availableUpdate.Release.ReleasedAt < _available.Release.ReleasedAt || (UpdatePackagePolicy.IsRequired(_available.Release, _version) && !UpdatePackagePolicy.IsRequired(availableUpdate.Release, _version))))
					{
						throw new InvalidDataException("Сервер вернул устаревшую политику обновлений.");
					}
					if (_available?.Release.PackageSHA256 != availableUpdate.Release.PackageSHA256)
					{
						_preparedRun = null;
					}
					_available = availableUpdate;
					UpdatePaths.RejectLinks(policy);
					Directory.CreateDirectory(Path.GetDirectoryName(policy));
					// The accepted envelope is saved so the next run can use it from the cached
					// policy file without the feed.
					await SavePolicyAsync(policy, availableUpdate.Envelope);
				}
				else if (_intact && (_available == null || !UpdatePackagePolicy.IsRequired(_available.Release, _version)))
				{
					// When the feed returns nothing and the installation is intact, the update is
					// cleared, except a cached required update, which is kept.
					_available = null;
					_preparedRun = null;
				}
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is InvalidDataException || ex is TaskCanceledException || ex is UnauthorizedAccessException || ex is JsonException)
			{
				checkError = "Не удалось проверить обновления. Проверьте интернет и повторите.";
			}
			// _preparedRun and _attempted are rebuilt from the pending store on every check.
			await RestorePreparedAsync();
			// A ready prepared update hides the network error message.
			Refresh(_preparedRun.HasValue ? null : checkError);
			ScheduleDownload();
		}
		catch (OperationCanceledException) when (_stop.IsCancellationRequested)
		{
		}
		catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is JsonException)
		{
			Refresh("Не удалось проверить обновления. Повторите попытку.");
		}
		finally
		{
			_operation.Release();
		}
	}

	private async Task SavePolicyAsync(string policy, byte[] envelope)
	{
		// The policy is written to a uniquely named temporary file beside it and moved over it, so
		// the file is replaced whole; the finally block removes the temporary file if the move did
		// not happen.
		string temporary = policy + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			await File.WriteAllBytesAsync(temporary, envelope, _stop.Token);
			File.Move(temporary, policy, overwrite: true);
		}
		finally
		{
			File.Delete(temporary);
		}
	}

	private async Task RestorePreparedAsync()
	{
		_preparedRun = null;
		_attempted = false;
		PendingUpdate pendingUpdate = await _pending.ReadAsync(_version, _stop.Token);
		if (pendingUpdate == null)
		{
			return;
		}
		// A pending run for a different package hash, or a pending run with no current update, is
		// cleared.
		if (_available == null || pendingUpdate.Release.PackageSHA256 != _available.Release.PackageSHA256)
		{
			_pending.Clear(pendingUpdate.RunId);
			return;
		}
		_attempted = pendingUpdate.Attempted;
		if (!_attempted)
		{
			try
			{
				// The staged files are checked against the release's inventory hash; on failure
				// the run is cleared and nothing is offered.
				await _installation.VerifyAsync(Path.Combine(_paths.Run(pendingUpdate.RunId), "stage"), pendingUpdate.Release.Version, pendingUpdate.Release.InventorySHA256, _stop.Token);
				_preparedRun = pendingUpdate.RunId;
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
			{
				_pending.Clear(pendingUpdate.RunId);
			}
		}
	}

	private void ScheduleDownload()
	{
		// At most one download task runs at a time; it starts only when an update exists and
		// nothing is ready or already attempted.
		if (_available != null && !_preparedRun.HasValue && !_attempted && (_download == null || _download.IsCompleted))
		{
			_download = Task.Run(PrepareAsync);
		}
	}

	private void Refresh(string? error = null)
	{
		bool required = _available != null && UpdatePackagePolicy.IsRequired(_available.Release, _version);
		// The message is chosen in this order: explicit error, failed attempt, ready, damaged,
		// required, available, up to date. For example, a damaged install with a ready run shows
		// the ready message while Repair is still true.
		string message = error ?? (_attempted ? "Обновление не установилось. Повторите попытку." : (_preparedRun.HasValue ? "Обновление готово. Установится при следующем запуске." : (!_intact ? "Файлы приложения повреждены. Восстановите установку." : (required ? "Для продолжения установите обновление." : ((_available != null) ? "Доступна новая версия." : "Установлена последняя версия.")))));
		Set(new AppUpdateSnapshot(_intact && !required, Busy: false, !_intact, required, message, _available?.Release.Version, 0.0, _preparedRun.HasValue));
	}

	public async Task<bool> DownloadOrInstallAsync()
	{
		if (!(await _operation.WaitAsync(0, _stop.Token)))
		{
			return false;
		}
		try
		{
			if (_available == null)
			{
				Refresh("Официальный пакет пока недоступен. Повторите проверку.");
				return false;
			}
			// Before launching, the run is recorded as attempted, so on a later start
			// RestorePreparedAsync reads that flag, stops re-downloading and shows the failure
			// message.
			Guid? preparedRun = _preparedRun;
			if (preparedRun.HasValue)
			{
				Guid runId = preparedRun.GetValueOrDefault();
				Set(Snapshot with
				{
					Busy = true,
					Message = "Перезапускаем…"
				});
				await _pending.SaveAsync(runId, attempted: true, _stop.Token);
				_attempted = true;
				await _launcher.LaunchAsync(runId, _available.Release, _version, startInTray: false, _stop.Token);
				Set(Snapshot with
				{
					CanRunWork = false
				});
				return true;
			}
			// Without a prepared run, the download happens here in the foreground while holding
			// the permit, and the method returns false.
			await PrepareLockedAsync();
			return false;
		}
		catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is HttpRequestException || ex is UnauthorizedAccessException || ex is OperationCanceledException || ex is Win32Exception)
		{
			// Clearing the id only affects memory; the next check restores it from the pending
			// store if it still verifies.
			_preparedRun = null;
			Refresh("Не удалось обновить приложение. Повторите попытку.");
			return false;
		}
		finally
		{
			_operation.Release();
		}
	}

	private async Task PrepareAsync()
	{
		try
		{
			// This waits for the permit instead of skipping, then checks the conditions again,
			// because the check that scheduled it may have changed the state.
			await _operation.WaitAsync(_stop.Token);
			try
			{
				if (_available != null && !_preparedRun.HasValue && !_attempted)
				{
					await PrepareLockedAsync();
				}
			}
			finally
			{
				_operation.Release();
			}
		}
		catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is HttpRequestException || ex is UnauthorizedAccessException || ex is OperationCanceledException)
		{
			Refresh("Не удалось загрузить обновление. Повторите попытку.");
		}
	}

	private async Task PrepareLockedAsync()
	{
		AvailableUpdate update = _available ?? throw new InvalidDataException("Нет обновления.");
		Set(Snapshot with
		{
			Busy = true,
			Progress = 0.0,
			Message = "Загружаем обновление…"
		});
		// Each attempt gets a fresh run directory, so a partial run never mixes with an earlier
		// one.
		Guid runId = Guid.NewGuid();
		string run = _paths.Run(runId);
		UpdatePaths.RejectLinks(run);
		Directory.CreateDirectory(run);
		bool complete = false;
		try
		{
			await File.WriteAllBytesAsync(UpdatePaths.FileIn(run, "release.manifest.json"), update.Envelope, _stop.Token);
			string package = UpdatePaths.FileIn(run, "package.zip");
			using CancellationTokenSource downloadDeadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
			// The 15-minute limit applies only to the download and is linked to _stop.
			downloadDeadline.CancelAfter(TimeSpan.FromMinutes(15.0));
			double lastProgress = -1.0;
			await _feed.DownloadAsync(update, package, delegate(double value)
			{
				// Progress is published only when it rises by at least one point, or at 100. For
				// example, after 10.0 a value of 10.6 is skipped and 11.0 is published.
				if (value < 100.0 && value - lastProgress < 1.0)
				{
					return;
				}
				lastProgress = value;
				Set(Snapshot with
				{
					Progress = value
				});
			}, downloadDeadline.Token);
			Set(Snapshot with
			{
				Message = "Проверяем пакет…",
				Progress = 0.0
			});
			await _stager.StageAsync(package, Path.Combine(run, "stage"), update.Release, _stop.Token);
			// complete is set only after the pending entry is saved, so a failure in download,
			// staging or saving makes the finally block delete the whole run directory.
			await _pending.SaveAsync(runId, attempted: false, _stop.Token);
			complete = true;
			_preparedRun = runId;
			_attempted = false;
			Refresh();
		}
		finally
		{
			if (!complete)
			{
				DiscardIncompleteRun(runId);
			}
		}
	}

	private void DiscardIncompleteRun(Guid runId)
	{
		// Deletes the tree depth-first, calling RejectLinks on each entry before descending into
		// it or deleting it.
		void RemoveDirectory(string directory)
		{
			UpdatePaths.RejectLinks(directory);
			foreach (string item in Directory.EnumerateFileSystemEntries(directory))
			{
				UpdatePaths.RejectLinks(item);
				if (Directory.Exists(item))
				{
					RemoveDirectory(item);
				}
				else
				{
					File.Delete(item);
				}
			}
			Directory.Delete(directory);
		}
		try
		{
			string runDirectory = UpdatePaths.FileIn(_paths.Root, $"Updates/runs/{runId:N}");
			if (Directory.Exists(runDirectory))
			{
				RemoveDirectory(runDirectory);
			}
		}
		catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
		{
		}
	}

	private void AcknowledgeStartup()
	{
		if (!_intact || !_shellReady)
		{
			return;
		}
		// The acknowledgement needs both a ready shell and an intact check, and it is called from
		// both places, so whichever comes last writes it. With a 32-digit "N" run id argument and
		// an existing run directory, it writes ready.json with the run id, version and process id.
		string healthArgument = Environment.GetCommandLineArgs().FirstOrDefault((string a) => a.StartsWith("--update-health=", StringComparison.Ordinal));
		if (!(healthArgument == null) && Guid.TryParseExact(healthArgument.Substring("--update-health=".Length), "N", out var runId))
		{
			try
			{
				string run = _paths.Run(runId);
				UpdatePaths.RejectLinks(run);
				if (Directory.Exists(run))
				{
					UpdateReady ready = new UpdateReady(runId, _version, Environment.ProcessId);
					File.WriteAllText(UpdatePaths.FileIn(run, "ready.json"), JsonSerializer.Serialize(ready));
				}
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
			{
			}
		}
	}

	private void Set(AppUpdateSnapshot snapshot)
	{
		Volatile.Write(ref _snapshot, snapshot);
		// Subscribers run on the calling thread, which may be a background task.
		this.Changed?.Invoke(snapshot);
	}

	public async ValueTask DisposeAsync()
	{
		await _stop.CancelAsync();
		if (_loop != null)
		{
			try
			{
				await _loop;
			}
			catch (OperationCanceledException)
			{
			}
		}
		if (_download != null)
		{
			try
			{
				await _download;
			}
			catch (OperationCanceledException)
			{
			}
		}
		// Taking and releasing the permit waits for any in-flight DownloadOrInstallAsync before
		// the semaphore and token source are disposed.
		await _operation.WaitAsync();
		_operation.Release();
		_operation.Dispose();
		_stop.Dispose();
	}
}
