using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services.VFS;

namespace BrameLor.Tests.Client;

/// <summary>
/// The drive's pure rules, through the client's own classes (linked into this project): which
/// files are an application's temporary or owner-lock files, which document an owner-lock file
/// belongs to, why a mount failed, and the write path's buffer decisions. Paths use '/', which
/// both Windows and this machine read as a separator.
/// </summary>
public class DriveTests
{
    /// <summary>
    /// The categories are compared exactly and are the Russian strings the user sees. An
    /// eight-hex-digit name counts as a temporary file only without an extension.
    /// </summary>
    [Theory]
    [InlineData("/P/~$Report.docx", "MS Office")]
    [InlineData("/P/~WRL0001.tmp", "MS Office")]
    [InlineData("/P/1A2B3C4D", "MS Office")]
    [InlineData("/P/sav0001.tmp", "AutoCAD")]
    [InlineData("/P/atmp1234", "AutoCAD")]
    [InlineData("/P/plan.dwl2", "AutoCAD")]
    [InlineData("/P/plan.bak", "AutoCAD")]
    [InlineData("/P/backup.zi#", "Архиватор")]
    [InlineData("/P/~draft.pdf", "PDF Редактор")]
    [InlineData("/P/Thumbs.db", "Система Windows/macOS")]
    [InlineData("/P/._photo.jpg", "Система Windows/macOS")]
    public void Temporary_files_are_recognised_by_their_application(string path, string category)
    {
        Assert.True(TemporaryFileDetector.IsTemporaryFile(path));
        Assert.Equal(category, TemporaryFileDetector.GetTemporaryFileCategory(path));
    }

    /// <summary>
    /// A blank path is reported as not temporary rather than failing.
    /// </summary>
    [Theory]
    [InlineData("/P/Report.docx")]
    [InlineData("/P/plan.dwg")]
    [InlineData("/P/1A2B3C4D.txt")]
    [InlineData("/P/atmp.txt")]
    [InlineData("   ")]
    public void Documents_are_not_temporary(string path)
    {
        Assert.False(TemporaryFileDetector.IsTemporaryFile(path));
    }

    [Fact]
    public void Office_owner_lock_resolves_to_the_one_document_it_belongs_to()
    {
        // Only a document in the lock's own folder with the same extension matches. Mode 0 is a
        // whole-name match.
        Assert.True(OfficeOwnerLockMatcher.TryResolveSingleLockedDocument("/P/~$a.xlsx",
            ["/P/a.xlsx", "/P/b.xlsx", "/Q/a.xlsx"], out var whole, out var wholeMode));
        Assert.Equal(("/P/a.xlsx", 0), (whole, wholeMode));

        // Word names the owner file after the document less its first two characters.
        Assert.True(OfficeOwnerLockMatcher.TryResolveSingleLockedDocument("/P/~$port.docx",
            ["/P/Report.docx", "/P/REPORT.DOCX", "/P/Report.xlsx", "/Q/Report.docx"], out var trimmed, out var trimmedMode));
        // "REPORT.DOCX" does not make this ambiguous: names differing only in case count as one
        // document, and the first one listed is returned. Mode 2 is the number of leading
        // characters dropped.
        Assert.Equal(("/P/Report.docx", 2), (trimmed, trimmedMode));

        // Two documents that fit the same owner file: neither is chosen.
        Assert.False(OfficeOwnerLockMatcher.TryResolveSingleLockedDocument("/P/~$port.docx",
            ["/P/Report.docx", "/P/XYport.docx"], out _, out var ambiguousMode));
        // When the match is ambiguous the mode is -1.
        Assert.Equal(-1, ambiguousMode);
        // A name without the "~$" prefix is not an owner-lock file.
        Assert.False(OfficeOwnerLockMatcher.TryResolveSingleLockedDocument("/P/Report.docx", ["/P/Report.docx"], out _, out _));
    }

    [Fact]
    public void Cad_owner_lock_resolves_to_the_drawing_beside_it()
    {
        // Both .dwl and .dwl2 resolve. Only a .dwg in the same folder counts, with case ignored.
        Assert.True(CadOwnerLockMatcher.TryResolveSingleLockedDocument("/P/plan.dwl2",
            ["/P/plan.dwg", "/P/PLAN.DWG", "/Q/plan.dwg", "/P/other.dwg"], out var drawing));
        Assert.Equal("/P/plan.dwg", drawing);
        Assert.False(CadOwnerLockMatcher.TryResolveSingleLockedDocument("/P/plan.dwl", ["/Q/plan.dwg"], out _));
        Assert.False(CadOwnerLockMatcher.TryResolveSingleLockedDocument("/P/plan.txt", ["/P/plan.dwg"], out _));
    }

    [Fact]
    public void Cad_unlock_waits_only_while_the_drawing_has_an_owner_lock_beside_it()
    {
        CadLockReleaseHelper.GetCompanionOwnerLockPaths("/P/plan.dwg", out var dwl, out var dwl2);
        Assert.Equal(("/P/plan.dwl", "/P/plan.dwl2"), (dwl, dwl2));
        // The companion lock is found regardless of case ("PLAN.dwl2"), but only in the drawing's
        // own folder and only for a .dwg.
        Assert.True(CadLockReleaseHelper.ShouldCancelDeferredUnlock("/P/plan.dwg", ["/P/x.txt", "/P/PLAN.dwl2"]));
        Assert.False(CadLockReleaseHelper.HasCompanionOwnerLock("/P/plan.dwg", ["/Q/plan.dwl"]));
        Assert.False(CadLockReleaseHelper.HasCompanionOwnerLock("/P/plan.xlsx", ["/P/plan.dwl"]));

        // Only the autosave and save temporary names arm a save; a .bak does not.
        Assert.True(CadLockReleaseHelper.ShouldArmQsaveOnTempCreate("/P/atmp1234"));
        Assert.True(CadLockReleaseHelper.ShouldArmQsaveOnTempCreate("/P/sav0001.tmp"));
        Assert.False(CadLockReleaseHelper.ShouldArmQsaveOnTempCreate("/P/atmp1.bak"));
        // Case variants collapse to the first listed name, and drawings in other folders are left
        // out.
        Assert.Equal(new[] { "/P/a.dwg" }, CadLockReleaseHelper.GetLockedDwgsToArmForQsave("/P/atmp1",
            ["/P/a.dwg", "/P/A.DWG", "/P/b.xlsx", "/Q/c.dwg"]));
    }

    [Fact]
    public void Mount_failures_are_told_apart_through_the_exception_chain()
    {
        // The classifier walks the inner-exception chain. WinFspNotInstalledException wins even
        // when it wraps a TypeInitializationException.
        Assert.Equal(VfsStartFailureKind.MissingWinFsp, VfsStartFailureClassifier.Classify(
            new Exception("start", new WinFspNotInstalledException(new TypeInitializationException("Fsp.NativeAPI", null)))));
        Assert.Equal(VfsStartFailureKind.NativeTypeInitialization,
            VfsStartFailureClassifier.Classify(new TypeInitializationException("Fsp.NativeAPI", null)));
        // The driver's native library missing at mount time (what the WinFsp stand-in reports).
        Assert.Equal(VfsStartFailureKind.NativeTypeInitialization, VfsStartFailureClassifier.Classify(
            new InvalidOperationException("mount", new DllNotFoundException("Unable to load DLL 'winfsp-x64.dll'"))));
        // A missing DLL counts as a driver failure only when its message names the WinFsp library.
        Assert.Equal(VfsStartFailureKind.Other,
            VfsStartFailureClassifier.Classify(new DllNotFoundException("Unable to load DLL 'sqlite3.dll'")));

        // Unwrap gets past the AggregateException, so classification sees the busy exception
        // itself.
        var busy = new AggregateException(new VfsMountPointBusyException(" b:\\ "));
        var inner = VfsStartFailureClassifier.Unwrap(busy);
        Assert.Equal(VfsStartFailureKind.MountPointBusy, VfsStartFailureClassifier.Classify(inner));
        // The busy mount point is trimmed, upper-cased and loses its trailing backslash. The
        // fallback is used only when the exception is not a busy one, and it is normalised the
        // same way.
        Assert.Equal("B:", VfsStartFailureClassifier.GetBusyMountPoint(inner, "X:"));
        Assert.Equal("X:", VfsStartFailureClassifier.GetBusyMountPoint(new IOException(), " x:\\ "));
    }

    [Fact]
    public void WinFsp_counts_as_installed_only_with_its_native_library()
    {
        // Both the install folder and bin/winfsp-x64.dll under it are needed; a null folder means
        // not installed.
        var dll = Path.Combine("/opt/WinFsp", "bin", "winfsp-x64.dll");
        Assert.True(new WinFspPresenceDetector(() => "/opt/WinFsp", path => path == dll).IsInstalled());
        Assert.False(new WinFspPresenceDetector(() => "/opt/WinFsp", _ => false).IsInstalled());
        Assert.False(new WinFspPresenceDetector(() => null, _ => true).IsInstalled());
    }

    [Fact]
    public void Mount_point_is_busy_only_when_its_drive_letter_is_taken()
    {
        // Drive letters compare without case. A UNC path is never busy, even when it is listed.
        Assert.True(WinFspPresenceDetector.IsMountPointBusy("b:", ["C:\\", "B:\\"]));
        Assert.False(WinFspPresenceDetector.IsMountPointBusy("B:", ["C:\\"]));
        Assert.False(WinFspPresenceDetector.IsMountPointBusy("\\\\server\\share", ["\\\\server\\share"]));
        Assert.Equal("W:", WinFspPresenceDetector.FormatDriveLetterForUi(" w:\\path "));
        Assert.Equal("\\\\srv\\share", WinFspPresenceDetector.FormatDriveLetterForUi(" \\\\srv\\share "));
        // A blank mount point is shown as "диск".
        Assert.Equal("диск", WinFspPresenceDetector.FormatDriveLetterForUi("  "));
    }

    [Fact]
    public void Truncating_a_file_drops_or_shortens_the_write_buffer_past_the_new_end()
    {
        // These cases show that a zero third argument always leaves the buffer unchanged.
        Assert.Equal(WriteBufferEofTruncateHelper.Action.DropWithoutFlush, WriteBufferEofTruncateHelper.Decide(100, 50, 100));
        Assert.Equal(WriteBufferEofTruncateHelper.Action.TruncateLength, WriteBufferEofTruncateHelper.Decide(100, 50, 120));
        // The kept length is the difference of the two arguments: 120 − 100 = 20.
        Assert.Equal(20, WriteBufferEofTruncateHelper.TruncatedActualDataLength(100, 120));
        Assert.Equal(WriteBufferEofTruncateHelper.Action.Unchanged, WriteBufferEofTruncateHelper.Decide(100, 20, 120));
        Assert.Equal(WriteBufferEofTruncateHelper.Action.Unchanged, WriteBufferEofTruncateHelper.Decide(100, 50, 0));
    }

    [Fact]
    public void Read_cache_after_a_write_is_overlaid_replaced_or_left()
    {
        // With a zero first argument and a false flag, a second argument below the third overlays,
        // and one above it or with a null third replaces. A nonzero first argument with a null
        // third, or a true flag, skips.
        Assert.Equal(ReadCacheFlushHelper.Action.Overlay, ReadCacheFlushHelper.Decide(0, 10, 20, false));
        Assert.Equal(ReadCacheFlushHelper.Action.Replace, ReadCacheFlushHelper.Decide(0, 30, 20, false));
        Assert.Equal(ReadCacheFlushHelper.Action.Replace, ReadCacheFlushHelper.Decide(0, 30, null, false));
        Assert.Equal(ReadCacheFlushHelper.Action.Skip, ReadCacheFlushHelper.Decide(5, 30, null, false));
        Assert.Equal(ReadCacheFlushHelper.Action.Skip, ReadCacheFlushHelper.Decide(0, 30, null, true));
    }
}
