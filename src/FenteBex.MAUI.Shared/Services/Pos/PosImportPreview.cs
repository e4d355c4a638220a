using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace FenteBex.MAUI.Shared.Services.Pos;

public sealed record PosImportMessage(PosImportSeverity Severity, string Column, string Text);

/// <summary>
/// Jedna promjena jednog polja.
/// </summary>
public sealed record PosImportChange(string Field, string Old, string New);

/// <summary>
/// Stanje jednog proizvoda/artikla u pregledu.
/// </summary>
public sealed class PosImportRow
{
	/// <summary>
	/// Broj reda u excelu (1 = prvi red ispod zaglavlja), za poruke korisniku.
	/// </summary>
	public int RowNumber
	{
		get; init;
	}

	public string Name
	{
		get; init;
	} = "";

	public PosImportRowStatus Status
	{
		get; set;
	}

	public int? ProductId
	{
		get; set;
	}

	public string MatchedBy
	{
		get; set;
	}

	public List<PosImportMessage> Messages
	{
		get;
	} = new();

	public List<PosImportChange> Changes
	{
		get;
	} = new();

	public bool HasWarnings => Messages.Any(m => m.Severity == PosImportSeverity.Warning);

	public bool HasErrors => Messages.Any(m => m.Severity == PosImportSeverity.Error);

	public void AddError(string? column, string text) => Messages.Add(new PosImportMessage(PosImportSeverity.Error, column, text));

	public void AddWarning(string? column, string text) => Messages.Add(new PosImportMessage(PosImportSeverity.Warning, column, text));
}

public sealed record PosImportSummary(
	int New,
	int Changed,
	int Unchanged,
	int Errors,
	int WithWarnings,
	int ModifierGroupsNew,
	int ModifierGroupsChanged)
{
	/// <summary>
	/// WithWarnings and the modifier group counts are not part of Total, since a warned row is
	/// already counted under its status.
	/// </summary>
	public int Total => New + Changed + Unchanged + Errors;
}

/// <summary>
/// CanCommit = nema FileErrors i barem jedan red je New ili Changed.
/// </summary>
public sealed class PosImportPreview : IDisposable
{
	public Guid Token
	{
		get;
	} = Guid.NewGuid();

	public string FileName
	{
		get; init;
	} = "";

	public List<PosImportRow> Rows
	{
		get; init;
	} = new();

	public PosImportSummary Summary
	{
		get; set;
	} = new(0, 0, 0, 0, 0, 0, 0);

	public List<string> FileErrors
	{
		get; init;
	} = new();

	public List<string> FileWarnings
	{
		get; init;
	} = new();

	public List<string> RecognizedColumns
	{
		get; init;
	} = new();

	public List<string> IgnoredColumns
	{
		get; init;
	} = new();

	/// <summary>
	/// False when any file-level error exists, even if rows would import, and false when every row
	/// is Unchanged or Error.
	/// </summary>
	public bool CanCommit => FileErrors.Count == 0 && Rows.Any(r => r.Status is PosImportRowStatus.New
		or PosImportRowStatus.Changed);

	internal PosImportSheet Products {
		get; init;
	}

	/// <summary>
	/// Artikli sheet (null bez Artikla).
	/// </summary>
	internal PosImportSheet Modifiers {
		get; init;
	}

	/// <summary>
	/// Ucitana slikovna biblioteka (null - bez slika).
	/// </summary>
	internal PosImportImages Images {
		get; init;
	}

	public void Dispose()
	{
		Images?.Dispose();
	}
}

/// <summary>
/// Excel sheet: zaglavlja + redovi podataka (broj reda, celije).
/// </summary>
internal sealed class PosImportSheet
{
	public List<string> Headers {
		get;
	} = new();

	public List<(int Row, string[] Cells)> Rows {
		get;
	} = new();
}

/// <summary>
/// Rezultat Commit-a.
/// </summary>
public sealed record PosImportCommitResult(
	int Created,
	int Updated,
	int Skipped,
	IReadOnlyList<string> Warnings,
	string Error = null)
{
	public bool Ok => Error == null;
}

public sealed record PosImportUndoInfo(
	int BackupId,
	DateTime CreatedAtUtc,
	string FileName,
	string Summary,
	DateTime UndoUntilUtc);

/// <summary>
/// Ucitana slikovna biblioteka: mapa imeDatoteke(lower) -> entry u ZIP-u (tokom importa).
/// Temp-datoteka se brise u Dispose().
/// </summary>
internal sealed class PosImportImages : IDisposable
{
	private readonly string _zipPath;
	private readonly Dictionary<string, string> _entries;

	/// <summary>
	/// Indexes image entries by bare file name, case-insensitively; entries with an empty file name
	/// (directory entries) or a non-image name are skipped. When two folders hold the same file
	/// name, the first entry seen wins.
	/// </summary>
	public PosImportImages(string zipPath, IEnumerable<string> entryNames)
	{
		_zipPath = zipPath;
		_entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var e in entryNames) {
			var file = Path.GetFileName(e);
			if (file.Length > 0 && PosImportText.IsImageFile(file)) {
				_entries.TryAdd(file, e);
			}
		}
	}

	public int Count => _entries.Count;

	/// <summary>
	/// Nadi sliku po imenu datoteke (bez putanje), bez obzira na velicinu slova (A1.jpg = a1.JPG).
	/// </summary>
	public string Find(string name)
	{
		// Backslashes become slashes first so a Windows-style path in a cell still reduces to its
		// file name, e.g. "img\A1.jpg" -> "A1.jpg".
		var file = Path.GetFileName(name.Replace('\\', '/'));
		return _entries.TryGetValue(file, out var e) ? e : null;
	}

	/// <summary>
	/// Auto-povezivanje bez "Slika" kolone: A1.jpg/a1.png po kljucu; null ako nema.
	/// </summary>
	public string FindByKey(string key)
	{
		if (string.IsNullOrWhiteSpace(key)) {
			return null;
		}
		// Extensions are tried in this order, so with both A1.jpg and A1.png present the .jpg
		// entry is returned.
		foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif" }) {
			if (_entries.TryGetValue(key.Trim() + ext, out var e)) {
				return e;
			}
		}
		return null;
	}

	/// <summary>
	/// Citaj sliku iz ZIP-a (null ako nema ili je veca od maxBytes).
	/// </summary>
	public byte[] Read(string entryName, long maxBytes)
	{
		using var archive = ZipFile.OpenRead(_zipPath);
		var e = archive.GetEntry(entryName);
		// The declared size is checked before reading to skip large entries cheaply.
		if (e == null || e.Length > maxBytes) {
			return null;
		}
		using var es = e.Open();
		using var mem = new MemoryStream();
		es.CopyTo(mem);
		// The size is checked again after decompression because the declared length comes from the
		// archive and may not match the data actually read.
		return mem.Length > maxBytes ? null : mem.ToArray();
	}

	/// <summary>
	/// Deletion failures are swallowed so disposing the preview never throws; the temp file may
	/// then remain on disk.
	/// </summary>
	public void Dispose()
	{
		try {
			File.Delete(_zipPath);
		} catch (IOException) {
		} catch (UnauthorizedAccessException) {
		}
	}
}
