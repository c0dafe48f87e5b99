using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
// ReSharper disable StringLiteralTypo

namespace Plugins.BluebeamRevu;

/// <summary>
/// Retriever for Bluebeam Revu.
/// Although cache is not mandatory, it is used here to improve performance.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Indefinite)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Both dictionaries are keyed by Revu major version. _fileDates holds the cache file write
    /// time that the matching lookup was built from.
    /// </summary>
    private readonly Dictionary<int, DateTime> _fileDates = [];
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>> fileDateLookup = new();

    /// <inheritdoc />
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        switch (application.ProcessName)
        {
            // A null process name falls to the default branch, so the case-insensitive name check
            // never sees null.
            case not null:
                return application.ProcessName.IsAnyOfIgnoringCase(
                    "Revu",
                    "Revu eXtreme");
            default:
                return false;
        }
    }

    /// <inheritdoc />
    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // the product major version selects the cache file
        if (application.ProductMajorPart is null)
        {
            return null;
        }

        try
        {
            var documentName = this.ExtractFilename(application.WindowTitle);
            if (documentName is null)
            {
                return null;
            }

            // The lookup is refreshed before each search, so a cache file rewritten since the last
            // call is read again.
            LoadOrUpdateFileCache(application.ProductMajorPart.Value);
            // Trailing asterisks are removed before the lookup. Keys compare case-sensitively
            // because ToDictionary is given no comparer.
            var activeFile = fileDateLookup
                .GetValueOrDefault(application.ProductMajorPart.Value)
                ?.GetValueOrDefault(documentName.TrimEnd('*'));
            if (activeFile is null)
            {
                ApplicationLog.WriteInfo(
                    "Revu file title=\"" + documentName + "\" not found. " +
                    "Cache update might be needed.");
                return null;
            }

            return new DocumentInfo
            {
                DocumentGroupName = activeFile.FileName,
                DocumentName = Path.Combine(activeFile.DirectoryPath, activeFile.FileName),
                DocumentType = "Document"
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as no document, so one bad title or cache file
            // never stops tracking.
            ApplicationLog.WriteError(ex);
            return null;
        }
    }

    /// <summary>
    /// Extracts the Revu filename from the window title.
    /// </summary>
    /// <param name="windowTitle">The window title of Revu.</param>
    /// <returns>The Revu filename or <c>null</c> if not known or not applicable.</returns>
    private string? ExtractFilename(string windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        // special 1: typical windows title page "Revu - " or "Revu (n) - "
        // where (n) is number of documents revision marks are not shown
        return MatchFilename(@"^(Revu|Revu eXtreme)( \(\d+\))? - (?<title>.+)$", windowTitle)
               // special 2: window title starting with revision marks filename e.g. "* Name"
               ?? MatchFilename(@"^(?<title>.+) -", windowTitle);
    }

    private static string? MatchFilename(string regex, string windowTitle)
    {
        Match m;
        try
        {
            m = Regex.Match(windowTitle, regex);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }

        if (!m.Success && m.Groups.Count < 2)
        {
            return null;
        }

        return m.Groups["title"].ToString().Trim();
    }

    /// <summary>
    /// Looks up and caches the file dates for the Revu cache.
    /// </summary>
    /// <param name="majorPart">The major part of Revu version number.</param>
    private void LoadOrUpdateFileCache(int majorPart)
    {
        var cacheFilePath = this.GetRevuCacheFilePath(majorPart);
        var cacheFileInfo = new FileInfo(cacheFilePath);
        if (!cacheFileInfo.Exists)
        {
            // keep existing lookup values if cache file does not exist
            if (!fileDateLookup.ContainsKey(majorPart))
            {
                ApplicationLog.WriteError(
                    "Revu cache file \"" + cacheFileInfo.FullName + "\" does not exist.");
                fileDateLookup.Add(majorPart, ReadOnlyDictionary<string, DocumentRecord>.Empty);
            }

            return;
        }

        // Parsing is skipped while the file's write time matches the recorded one. After a
        // missing-file empty lookup no time was recorded, so the default DateTime differs and the
        // file is read once it appears.
        if (fileDateLookup.GetValueOrDefault(majorPart) is not null &&
            cacheFileInfo.LastWriteTimeUtc == _fileDates.GetValueOrDefault(majorPart))
        {
            return;
        }

        // Keys drop the extension, so "Plan.pdf" is found as "Plan". A name seen in several
        // folders keeps the record with the newest timestamp; without the grouping, ToDictionary
        // would throw on the duplicate key.
        fileDateLookup[majorPart] = this.ReadCacheFile(cacheFileInfo)
            .Select(file => new
            {
                Key = Path.GetFileNameWithoutExtension(file.FileName),
                Value = file
            })
            .GroupBy(pair => pair.Key)
            // in case of duplicate paths
            .Select(group => group.OrderByDescending(pair => pair.Value.LastWriteTimeUtc).First())
            .ToDictionary(keyValuePair => keyValuePair.Key, keyValuePair => keyValuePair.Value);
        // A read failure still stores an empty lookup stamped with this time, so the same file is
        // not parsed again until it is rewritten.
        _fileDates[majorPart] = cacheFileInfo.LastWriteTimeUtc;
    }

    private DocumentRecord[] ReadCacheFile(FileInfo cacheFileInfo)
    {
        try
        {
            // The stream and reader close when this method returns, so every record must be read
            // inside it.
            using var fs = cacheFileInfo.OpenRead();
            using var br = new BinaryReader(fs, Encoding.UTF8);
            return DocumentFileReader.ReadRecords(br);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(
                "Failed to read Revu cache file \"" + cacheFileInfo.FullName + "\".", ex);
            return Array.Empty<DocumentRecord>();
        }
    }

    private string GetRevuCacheFilePath(int majorPart)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // For example, major version 20 gives LocalApplicationData\Bluebeam20\BfsCache.
        var revuDir = Path.Combine(localAppData, $"Bluebeam{majorPart}");
        return Path.Combine(revuDir, "BfsCache");
    }
}
