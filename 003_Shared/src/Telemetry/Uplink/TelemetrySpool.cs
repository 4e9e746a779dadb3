using System.Security.Cryptography;
using Shared.Cryptography;
using Shared.Debug;
using OperatingSystem = System.OperatingSystem;

namespace Shared.Telemetry.Uplink;

/// <summary>
/// Bounded, disk-backed buffer for captured spans that couldn't be sent. One file per entry,
/// transparently encrypted at rest with a key generated once and persisted alongside the entries;
/// ordering is derived from the creation timestamp encoded in each file name (oldest first), so
/// no index file or database is needed. Eviction runs under two limits:
/// - TTL: spans older than <see cref="DefaultTtl"/> are dropped instead of replayed - a long
///   offline stretch doesn't flood the first reconnect with stale data.
/// - Size: once total spool size would exceed the byte limit, the oldest entries are evicted to
///   make room, so the spool never grows unbounded while offline.
/// Thread-safe; all file mutation goes through a single lock.
/// </summary>
public sealed class TelemetrySpool
{
	public static readonly TimeSpan DefaultTtl = TimeSpan.FromDays(2);
	public const string FolderName = "telemetry-spool";
	/// <summary>
	/// The limit is compared with the UTF-8 size of the encrypted base64 text, not with the raw
	/// payload size.
	/// </summary>
	public const long DefaultMaxTotalSizeBytes = 10 * 1024 * 1024; // 10 MB

	private const string EntriesFolderName = "entries";
	private const string KeyFileName = "spool.key";
	private const string EntryFileExtension = ".spool";

	private readonly Lock _lock = new();
	private readonly string _entriesDirectory;
	private readonly string _cryptoKeyBase64;
	private readonly long _maxTotalSizeBytes;
	private readonly TimeSpan _ttl;
	private readonly Func<DateTimeOffset> _now;
	/// <summary>
	/// Only ever incremented, and it starts from zero in each instance; after a restart, names stay
	/// unique only because the timestamp prefix differs.
	/// </summary>
	private long _sequence;

	private int _droppedCount;
	private int _corruptEntryCount;

	/// <summary>
	/// Raised (at most once per entry) whenever the spool discards an unsent entry - by TTL
	/// expiry, by being evicted to make room for a newer entry, or by being individually too
	/// large to ever fit. Wire this to a metric/log so discards from the buffer itself are
	/// visible rather than silent, as distinct from the exporter simply not being configured.
	/// </summary>
	public event Action<SpoolDropReason>? EntryDropped;

	/// <summary>Total number of entries discarded so far (TTL, size pressure, or oversized).</summary>
	public int DroppedCount => _droppedCount;

	/// <summary>Total number of corrupt/undecryptable entries encountered and purged so far.</summary>
	public int CorruptEntryCount => _corruptEntryCount;

	public TelemetrySpool(
		string baseDirectory,
		long maxTotalSizeBytes = DefaultMaxTotalSizeBytes,
		TimeSpan? ttl = null,
		Func<DateTimeOffset>? now = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
		var effectiveTtl = ttl ?? DefaultTtl;

		if (maxTotalSizeBytes <= 0)
			throw new ArgumentOutOfRangeException(nameof(maxTotalSizeBytes), "Must be greater than zero.");
		if (effectiveTtl <= TimeSpan.Zero)
			throw new ArgumentOutOfRangeException(nameof(ttl), "Must be greater than zero.");

		_maxTotalSizeBytes = maxTotalSizeBytes;
		_ttl = effectiveTtl;
		_now = now ?? (() => DateTimeOffset.UtcNow);

		_entriesDirectory = Path.Combine(baseDirectory, EntriesFolderName);
		// The base folder must exist before the key file is written beneath it.
		Shared.Utility.Filesystem.CreateDirectory(baseDirectory);
		Shared.Utility.Filesystem.CreateDirectory(_entriesDirectory);

		_cryptoKeyBase64 = LoadOrCreateKey(Path.Combine(baseDirectory, KeyFileName));
	}

	/// <summary>Stores an unsent span payload, evicting oldest entries as needed to stay under limits.</summary>
	public void Enqueue(byte[] payload)
	{
		ArgumentNullException.ThrowIfNull(payload);

		lock (_lock)
		{
			// Expired entries are pruned first so they count neither toward size eviction nor as
			// room already taken.
			PruneExpiredLocked();

			// The payload is base64-encoded before encryption because the crypto helper works on
			// strings; the result is stored as text.
			var encryptedBase64 = Crypto.EncryptUsingKeyGcm(Convert.ToBase64String(payload), _cryptoKeyBase64);
			var encryptedSize = System.Text.Encoding.UTF8.GetByteCount(encryptedBase64);

			// Checked before eviction so an oversized entry does not wipe the whole spool and
			// still fail to fit.
			if (encryptedSize > _maxTotalSizeBytes)
			{
				// Can never fit, regardless of how much room eviction makes.
				Log.Warn($"Telemetry spool entry ({encryptedSize} bytes) exceeds the total size bound ({_maxTotalSizeBytes} bytes) on its own; dropping it.");
				RecordDropLocked(SpoolDropReason.SizeLimit);
				return;
			}

			EvictForSizeLocked(encryptedSize);

			File.WriteAllText(Path.Combine(_entriesDirectory, NextFileNameLocked()), encryptedBase64);
		}
	}

	/// <summary>
	/// Returns up to <paramref name="maxCount"/> unexpired entries, oldest first. Files are left
	/// in place; call <see cref="Remove"/> with each returned <see cref="SpoolEntry.Id"/> to mark
	/// it delivered. Undecryptable entries are deleted on sight rather than returned (see
	/// <see cref="CorruptEntryCount"/>).
	/// </summary>
	public IReadOnlyList<SpoolEntry> PeekOldestFirst(int maxCount)
	{
		if (maxCount < 0)
			throw new ArgumentOutOfRangeException(nameof(maxCount), "Must be non-negative.");
		// Returning early skips the pruning and directory scan when nothing is wanted.
		if (maxCount == 0)
			return [];

		var result = new List<SpoolEntry>();
		lock (_lock)
		{
			PruneExpiredLocked();

			foreach (var file in ListEntryFilesOldestFirstLocked())
			{
				if (result.Count >= maxCount)
					break;

				// A failed read deletes the file and is not counted toward maxCount, so the scan
				// moves on to the next entry.
				if (TryReadEntryLocked(file, out var payload))
					result.Add(new SpoolEntry(file.Name, payload));
			}
		}

		return result;
	}

	/// <summary>No-op if the entry is already gone.</summary>
	public void Remove(string id)
	{
		ArgumentException.ThrowIfNullOrEmpty(id);

		lock (_lock)
		{
			// GetFileName strips any directory parts, so an id cannot reach files outside the
			// entries folder.
			TryDeleteFile(Path.Combine(_entriesDirectory, Path.GetFileName(id)));
		}
	}

	private void PruneExpiredLocked()
	{
		// An entry created exactly at the cutoff is kept.
		var cutoff = _now() - _ttl;
		foreach (var file in ListEntryFilesOldestFirstLocked())
		{
			// A file with an unparseable name is purged and counted as corrupt, not as dropped,
			// and does not stop the scan.
			if (!TryParseCreatedAt(file.Name, out var createdAt))
			{
				Log.Warn($"Telemetry spool entry '{file.Name}' has an unrecognized file name; skipping and removing it.");
				TryDeleteFile(file.FullName);
				Interlocked.Increment(ref _corruptEntryCount);
				continue;
			}

			if (createdAt >= cutoff) // files are oldest-first, so the first live entry ends the scan
				break;

			TryDeleteFile(file.FullName);
			RecordDropLocked(SpoolDropReason.Ttl);
		}
	}

	private void EvictForSizeLocked(long incomingSize)
	{
		var files = ListEntryFilesOldestFirstLocked();
		// The sum is of sizes on disk, which match the measured byte count only while the stored
		// text is ASCII base64.
		var currentSize = files.Sum(f => f.Length);

		// Deletes oldest first until the new entry fits. The earlier oversize check guarantees the
		// loop stops at the latest once every file is gone.
		for (var i = 0; currentSize + incomingSize > _maxTotalSizeBytes && i < files.Count; i++)
		{
			var file = files[i];
			// Subtracted even if the delete fails, so a file that cannot be deleted can leave the
			// spool briefly over its limit.
			currentSize -= file.Length;
			TryDeleteFile(file.FullName);
			RecordDropLocked(SpoolDropReason.SizeLimit);
		}
	}

	private void RecordDropLocked(SpoolDropReason reason)
	{
		Interlocked.Increment(ref _droppedCount);
		Log.Warn($"Telemetry spool dropped an unsent entry ({reason}).");
		// Raised while the lock is held, so a handler that calls back into the spool from another
		// thread will deadlock.
		EntryDropped?.Invoke(reason);
	}

	private bool TryReadEntryLocked(FileInfo file, out byte[] payload)
	{
		try
		{
			var encryptedBase64 = File.ReadAllText(file.FullName);
			// Written with the GCM encrypt call but read back through DecryptUsingKey; both sides
			// must agree on the format.
			var decryptedBase64 = Crypto.DecryptUsingKey(encryptedBase64, _cryptoKeyBase64);
			payload = Convert.FromBase64String(decryptedBase64);
			return true;
		}
		catch (Exception ex) when (ex is CryptographicException or FormatException or IOException or UnauthorizedAccessException)
		{
			Log.Warn($"Skipping corrupt telemetry spool entry '{file.Name}': {ex.Message}");
			Interlocked.Increment(ref _corruptEntryCount);
			TryDeleteFile(file.FullName);
			payload = null!;
			return false;
		}
	}

	private List<FileInfo> ListEntryFilesOldestFirstLocked()
	{
		if (!Directory.Exists(_entriesDirectory))
			return [];

		// Only files with the entry extension are listed, which keeps the key file and any other
		// files out of ordering and eviction.
		return new DirectoryInfo(_entriesDirectory).GetFiles($"*{EntryFileExtension}")
			.OrderBy(f => f.Name, StringComparer.Ordinal) // fixed-width timestamp prefix makes ordinal sort == chronological
			.ToList();
	}

	private string NextFileNameLocked()
	{
		// D19 covers every possible DateTimeOffset tick count, so the prefix is always the same
		// width and ordinal order matches time order.
		var ticks = _now().UtcTicks;
		var sequence = Interlocked.Increment(ref _sequence);
		// Fixed-width timestamp + monotonic sequence keeps lexicographic order == arrival order,
		// even for entries enqueued within the same clock tick.
		return $"{ticks:D19}-{sequence:D10}{EntryFileExtension}";
	}

	private static bool TryParseCreatedAt(string fileName, out DateTimeOffset createdAt)
	{
		var baseName = Path.GetFileNameWithoutExtension(fileName);
		var dashIndex = baseName.IndexOf('-');
		// A dash at index 0 or a non-numeric prefix is treated as an unrecognised name.
		if (dashIndex <= 0 || !long.TryParse(baseName[..dashIndex], out var ticks))
		{
			createdAt = default;
			return false;
		}

		try
		{
			// Ticks outside the range DateTimeOffset accepts throw here, and the name is then
			// reported as unparseable.
			createdAt = new DateTimeOffset(ticks, TimeSpan.Zero);
			return true;
		}
		catch (ArgumentOutOfRangeException)
		{
			createdAt = default;
			return false;
		}
	}

	private static void TryDeleteFile(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Warn($"Failed to delete telemetry spool entry '{path}': {ex.Message}");
		}
	}

	/// <summary>
	/// Generated once per spool location and reused for every entry. On non-Windows systems the
	/// key file is restricted to the current user.
	/// </summary>
	private static string LoadOrCreateKey(string keyFilePath)
	{
		if (File.Exists(keyFilePath))
		{
			// Trimmed so a trailing newline added to the file does not corrupt the key.
			return File.ReadAllText(keyFilePath).Trim();
		}

		var keyBase64 = Convert.ToBase64String(Crypto.Generate256BitsOfRandomEntropy());
		// On non-Windows systems the file is briefly created with default permissions before they
		// are narrowed below.
		File.WriteAllText(keyFilePath, keyBase64);

		if (!OperatingSystem.IsWindows())
		{
			File.SetUnixFileMode(keyFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
		}

		return keyBase64;
	}
}
