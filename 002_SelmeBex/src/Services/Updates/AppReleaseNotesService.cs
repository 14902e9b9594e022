/*
 * Decides whether release notes for the running version still need to be shown. It compares a
 * stored "last shown" version string with the current version, written with four parts. Callers
 * take the notes from GetPending, display them, then pass the same record to MarkShown to store
 * that version.
 */
using System.Text.Json;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Updates;

public sealed record AppReleaseNotes(string Version, IReadOnlyList<string> Changes);

public sealed class AppReleaseNotesService
{
	private const string LastShownVersionKey = "release-notes.last-shown-version";

	private readonly DurableAppDataStore _store;

	private readonly string _version;

	public AppReleaseNotesService(DurableAppDataStore store, Version version)
	{
		_store = store ?? throw new ArgumentNullException("store");
		ArgumentNullException.ThrowIfNull(version, "version");
		_version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0)).ToString(4);
	}

	public AppReleaseNotes? GetPending()
	{
		// The comparison is ordinal and exact, so any stored value other than this exact string
		// makes the notes pending again.
		if (string.Equals(_store.GetSetting(LastShownVersionKey), _version, StringComparison.Ordinal))
		{
			return null;
		}
		return new AppReleaseNotes(_version, ChangesFor(_version));
	}

	public void MarkShown(AppReleaseNotes notes)
	{
		ArgumentNullException.ThrowIfNull(notes, "notes");
		// MarkShown accepts only notes that carry this instance's version; a mismatch throws and
		// nothing is stored.
		if (!string.Equals(notes.Version, _version, StringComparison.Ordinal))
		{
			throw new ArgumentException("Заметка относится к другой версии.", "notes");
		}
		_store.SetSetting(LastShownVersionKey, _version);
	}

	private static IReadOnlyList<string> ChangesFor(string version)
	{
		IReadOnlyList<string> result;
		// Keys are exact four-part strings, and 1.0.1 to 1.0.3 share one list; any other version,
		// including a newer one, gets the single generic line.
		switch (version)
		{
		case "1.0.4.0":
			result = new string[2]
			{
				"Обновления загружаются в фоне и устанавливаются при следующем запуске.",
				"Кнопка «Перезапустить» устанавливает готовое обновление сразу."
			};
			break;
		case "1.0.1.0":
		case "1.0.2.0":
		case "1.0.3.0":
			result = new string[2]
			{
				"Проверка, загрузка и установка обновлений прямо в приложении.",
				"Восстановление повреждённых файлов из официального пакета."
			};
			break;
		case "1.0.0.0":
			result = new string[2]
			{
				"В рекламной таблице убраны показатели изменения расхода, заказов и ДРР.",
				"Теперь об изменениях после обновления можно узнать прямо в приложении."
			};
			break;
		default:
			result = new string[1] { "Установлена новая версия SytaBex." };
			break;
		}
		return result;
	}
}
