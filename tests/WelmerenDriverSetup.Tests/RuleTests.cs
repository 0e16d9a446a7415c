/*
 * Checks the rules behind the jobs by calling DriverSetupLogic and ReceiverDriverPolicy directly,
 * along with the INF package parser, the policy-block detector, argument quoting and the atomic
 * JSON writer. Most tests build device records with D from an id, a service name and a Windows
 * error code. They then assert the output case by case: which devices count as receivers, what
 * state each gets, what the plan targets, and which message or success decision follows. Only the
 * AtomicJsonFile test writes files.
 */
using System;
using System.IO;
using System.Linq;
using WelmerenDriverSetup;
using Xunit;
using ZaldeFen;
using ZaldeFen.Core;
using static WelmerenDriverSetup.DriverSetupLogic;
using static ZaldeFen.Core.ReceiverDriverPolicy;

// The rules, branches and error paths under the jobs, related cases grouped.
public class RuleTests
{
    // Strings come after their use, a quoted ';' stays, comments go, AddService sits outside a Services section,
    // and one hardware id is written in two cases.
    internal const string RealtekInf =
        "; AddService=Commented,0x2,Out\r\n[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=MEDIA\r\nProvider=%Mfg% ; the maker\r\n" +
        "DriverVer=08/05/2013,6.1.7601.5\r\n[Realtek.NTamd64]\r\n%Desc%=RTL2832U,usb\\vid_0bda&pid_2838\r\n%Desc%=RTL2832U,USB\\VID_0BDA&PID_2838\r\n" +
        "[RTL2832U_Install]\r\nAddService=RTL2832UUSB,0x00000002,RTL2832U_Service\r\n[Strings]\r\nMfg=\"Realtek; Semiconductor Corp.\"\r\nDesc=\"RTL2832U\"\r\n";
    /// <summary>
    /// A receiver with PID 2838 and one with PID 2832, reused across the state, name and row
    /// checks.
    /// </summary>
    const string Tv2838 = @"USB\VID_0BDA&PID_2838\1", Missing2832 = @"USB\VID_0BDA&PID_2832\2";

    /// <summary>
    /// D builds a device record from an id, a service name and an error code.
    /// </summary>
    static ReceiverUsbDevice D(string id, string service, int code) => new(id, service, code);

    [Fact]
    public void Rows_keep_receivers_only_and_order_them_by_id_ignoring_case()
    {
        // Of the four records only two survive: the VID_1234 device and the 2838 parent are left
        // out. The rest sort by id ignoring case, so the lower-case 2832 id comes first because
        // 2832 sorts before 2838 at the same position.
        var rows = Rows(new[] {
            D(@"USB\VID_0BDA&PID_2838&MI_00\6&1&0000", "RTL2832UUSB", 0),
            D(@"USB\VID_0BDA&PID_2838\6", "usbccgp", 0),
            D(@"USB\VID_1234&PID_2838\7", "WinUSB", 0),
            D(@"usb\vid_0bda&pid_2832\2", "WinUSB", 0) });
        Assert.Equal(new[] { @"usb\vid_0bda&pid_2832\2", @"USB\VID_0BDA&PID_2838&MI_00\6&1&0000" }, rows.Select(r => r.Id));
    }

    [Fact]
    public void State_puts_missing_and_tv_drivers_before_error_codes_and_Ready_needs_an_sdr_service_with_code_0()
    {
        // The service is judged before the code: no service with code 28 gives NoDriver, and the
        // TV-tuner service gives TvDriver even with error 10.
        Assert.Equal(ReceiverDriverState.NoDriver, State(D(Missing2832, "", 28)));
        Assert.Equal(ReceiverDriverState.TvDriver, State(D(Tv2838, "RTL2832UUSB", 10)));
        // WinUSB with code 14 is NeedsRestart, while WinUSB with code 10 is Error.
        Assert.Equal(ReceiverDriverState.NeedsRestart, State(D(Tv2838, "WinUSB", 14)));
        // The service name is matched ignoring case, and StateText shows the lower-case libusbk as
        // libusbK.
        Assert.Equal("Ready (libusbK)", new ReceiverRow(Tv2838, "", State(D(Tv2838, "libusbk", 0)), "libusbk", 0).StateText);
        Assert.Equal(ReceiverDriverState.Error, State(D(Tv2838, "WinUSB", 10)));
        // Code 0 alone is not Ready: the usbccgp parent service gives Error, and so does an empty
        // service, which gives NoDriver only with code 28 as above.
        Assert.Equal(ReceiverDriverState.Error, State(D(Tv2838, "usbccgp", 0)));
        Assert.Equal(ReceiverDriverState.Error, State(D(Tv2838, "", 0)));
    }

    [Fact]
    public void Name_shows_the_pid_and_interface_0_only()
    {
        // Only interface 0 gets a suffix; any other interface loses its PID, which is shown as
        // '?'.
        Assert.Equal("RTL2832U receiver (0BDA:2838), interface 0", Name(@"USB\VID_0BDA&PID_2838&MI_00\6&1&0000"));
        Assert.Equal("RTL2832U receiver (0BDA:2832)", Name(Missing2832));
        Assert.Equal("RTL2832U receiver (0BDA:?)", Name(@"USB\VID_0BDA&PID_2838&MI_01\6&1&0001"));
    }

    [Fact]
    public void Install_needs_a_repairable_target_and_consent_only_where_a_driver_is_replaced()
    {
        var tv = new ReceiverDriverTarget("2838", false, true, "RTL2832UUSB");
        var missing = new ReceiverDriverTarget("2832", false, true);
        var protectedTwin = new ReceiverDriverTarget("2832", false, false);
        var protectedTv = new ReceiverDriverTarget("2838", false, false, "RTL2832UUSB");
        // Consent is needed only when a repairable target carries a TV-tuner service, so missing
        // plus protectedTv may install without the tick.
        Assert.True(NeedsTvConsent(new[] { missing, tv }));
        Assert.False(NeedsTvConsent(new[] { missing, protectedTv }));
        Assert.False(CanInstall(new[] { missing, tv }, false));
        Assert.True(CanInstall(new[] { missing, tv }, true));
        Assert.True(CanInstall(new[] { missing, protectedTv }, false));
        // Install also needs at least one repairable target: a plan of only protected targets, or
        // an empty plan, keeps it off.
        Assert.False(CanInstall(new[] { protectedTwin }, true));
        Assert.False(CanInstall(new ReceiverDriverTarget[0], true));
        // SkippedText is null unless some target was held back because a twin with the same USB ID
        // works.
        Assert.Null(SkippedText(new[] { missing, tv }));
        Assert.StartsWith("A receiver with the same USB ID already works", SkippedText(new[] { missing, protectedTwin }));
    }

    [Fact]
    public void ErrorText_takes_the_first_result_in_its_order_and_Succeeded_needs_every_receiver_ready()
    {
        // ErrorText chooses by a fixed priority, not by list position: policy block, then reverted
        // to the TV driver, then needs-restart, then timeout, then the skipped twin, then
        // driver-not-ready, as the five lines trace pairwise.
        Assert.StartsWith("Windows blocked", ErrorText(new[] { "timeout", "reverted-to-tv-driver", PolicyBlock.Code }));
        Assert.StartsWith("Windows put the TV-tuner driver back", ErrorText(new[] { "needs-restart", "reverted-to-tv-driver" }));
        Assert.StartsWith("The driver is installed, but", ErrorText(new[] { "timeout", "needs-restart" }));
        Assert.StartsWith("The driver installer did not finish", ErrorText(new[] { "skipped-to-protect-working-receiver", "timeout" }));
        Assert.StartsWith("A receiver with the same USB ID", ErrorText(new[] { "driver-not-ready", "skipped-to-protect-working-receiver" }));
        // The lowest case, driver-not-ready, sends the user to Copy details.
        Assert.Contains("Click \"Copy details\"", ErrorText(new[] { "driver-not-ready" }));
        var ready = new[] { new ReceiverRow(Tv2838, "", ReceiverDriverState.Ready, "WinUSB", 0) };
        // Success needs the checked state, a verified outcome and every row Ready; each false line
        // breaks exactly one of these, the last by adding a NoDriver row.
        Assert.True(Succeeded("checked", new[] { "verified-winusb-stable" }, ready));
        Assert.False(Succeeded("attention-required", new[] { "verified-winusb" }, ready));
        Assert.False(Succeeded("checked", new[] { "driver-not-ready" }, ready));
        Assert.False(Succeeded("checked", new[] { "verified-winusb" }, ready.Append(new ReceiverRow(Missing2832, "", ReceiverDriverState.NoDriver, "", 28))));
    }

    [Fact]
    public void HashMatches_ignores_case_and_whitespace_and_IsInside_means_strictly_below()
    {
        // A digest with surrounding whitespace and upper-case letters still matches; null and a
        // different 64-digit value do not.
        Assert.True(HashMatches(" " + ExpectedWdiSha256.ToUpperInvariant() + "\n"));
        Assert.False(HashMatches(null!));
        Assert.False(HashMatches(new string('0', 64)));
        var temp = Path.Combine(Path.GetTempPath(), "Temp");
        // Example: temp2 shares the folder's prefix but is a sibling, the folder is not below
        // itself, and a '..' path resolves outside it. Dispose relies on this before deleting.
        Assert.True(IsInside(Path.Combine(temp, "a", "wdi-simple.exe"), temp + Path.DirectorySeparatorChar));
        Assert.False(IsInside(Path.Combine(temp + "2", "wdi-simple.exe"), temp));
        Assert.False(IsInside(temp + Path.DirectorySeparatorChar, temp));
        Assert.False(IsInside(Path.Combine(temp, "..", "wdi-simple.exe"), temp));
    }

    [Fact]
    public void HardwareKey_takes_interface_0_or_the_whole_device_of_the_two_pids()
    {
        // The key is the PID plus 0 for interface 0, or whole for a plain device; other interfaces
        // and other PIDs give null.
        Assert.Equal("2838:0", HardwareKey(@"USB\VID_0BDA&PID_2838&MI_00\6&1&0000"));
        Assert.Equal("2832:whole", HardwareKey(@"usb\vid_0bda&pid_2832\2"));
        Assert.Null(HardwareKey(@"USB\VID_0BDA&PID_2838&MI_01\6&1&0001"));
        Assert.Null(HardwareKey(@"USB\VID_0BDA&PID_2839\3"));
    }

    [Fact]
    public void Plan_gives_one_target_a_receiver_and_protects_a_working_twin()
    {
        // A parent whose interfaces are listed stands for none of its own.
        Assert.Equal(new[] { new ReceiverDriverTarget("2838", true, true, "RTL2832UUSB") }, Plan(new[] {
            D(@"USB\VID_0BDA&PID_2838\6", "", 28),
            D(@"USB\VID_0BDA&PID_2838&MI_00\6&1&0000", "RTL2832UUSB", 0),
            D(@"USB\VID_0BDA&PID_2838&MI_01\6&1&0001", "", 28) }));
        // A driverless 2832 beside a working 2832 yields one target that is not repairable, which
        // SkippedText then reports.
        Assert.Equal(new[] { new ReceiverDriverTarget("2832", false, false) }, Plan(new[] { D(Missing2832, "", 28), D(@"USB\VID_0BDA&PID_2832\3", "WinUSB", 0) }));
        // A receiver already on WinUSB with code 0 gets no target.
        Assert.Empty(Plan(new[] { D(Tv2838, "WinUSB", 0) }));
    }

    [Fact]
    public void Arguments_name_interface_0_only_for_a_composite_target()
    {
        // VID and PID are passed as 0x hex and --dest takes the given folder; only a composite
        // target appends --iid 0.
        Assert.Equal(new[] { "--vid", "0x0BDA", "--pid", "0x2838", "--type", "0", "--silent", "--name", "RTL2832U", "--dest", "out", "--iid", "0" },
            Arguments(new ReceiverDriverTarget("2838", true, true), "out"));
        Assert.DoesNotContain("--iid", Arguments(new ReceiverDriverTarget("2832", false, true), "out"));
    }

    [Fact]
    public void Readiness_texts_for_the_feeder_wizard_put_a_tv_driver_first()
    {
        var tv = D(Tv2838, "RTL2832UUSB", 0);
        var missing = D(Missing2832, "", 28);
        var restart = D(Tv2838, "WinUSB", 14);
        var quiet = new[] { D(Tv2838, "WinUSB", 0), D(@"USB\VID_0BDA&PID_2832\6", "usbccgp", 10), D(@"USB\VID_1234&PID_5678\1", "", 28) };
        // With true the store texts are used, with false the wizard's own sentences; in both, a
        // TV-tuner driver wins over a missing one.
        Assert.Equal(string.Format(StoreTvDriverText, "RTL2832UUSB"), ReadinessWarning(new[] { missing, tv }, true));
        Assert.Equal(PendingRestartText, ReadinessWarning(new[] { restart }, true));
        Assert.Equal(StoreNoDriverText, ReadinessWarning(new[] { missing }, true));
        // Error codes outside the named cases are reported by their number.
        Assert.Equal("USB receiver detected - Windows device error 10. Receiver setup needs attention.", ReadinessWarning(new[] { D(Tv2838, "WinUSB", 10) }, true));
        // A Ready receiver, a usbccgp parent even with error 10, and a device of another VID raise
        // no warning.
        Assert.Null(ReadinessWarning(quiet, true));
        Assert.Equal("USB receiver is using a TV-tuner driver (RTL2832UUSB) - switching to the feeder driver.", ReadinessWarning(new[] { missing, tv }, false));
        Assert.StartsWith("USB receiver detected - driver missing (Windows code 28).", ReadinessWarning(new[] { missing }, false));
        Assert.Equal("USB receiver detected - Windows device error 14. Receiver setup needs attention.", ReadinessWarning(new[] { restart }, false));
        Assert.Null(ReadinessWarning(quiet, false));
        // DriverHelpReason gives a short code with the same TV-first order, and null for the quiet
        // devices.
        Assert.Equal("tv-driver", DriverHelpReason(new[] { missing, tv }));
        Assert.Equal("no-driver", DriverHelpReason(new[] { missing }));
        Assert.Null(DriverHelpReason(quiet));
    }

    [Fact]
    public void Parse_reads_a_Realtek_package_that_IsRealtekTvTunerPackage_accepts_and_its_look_alikes_do_not()
    {
        // Traced through the sample: Provider keeps the quoted ';' but loses its comment, the
        // commented AddService adds no service, and both spellings of the id collapse to one
        // upper-case id.
        var realtek = TvTunerDriverPackages.Parse("oem3.inf", RealtekInf);
        Assert.Equal("Realtek; Semiconductor Corp.", realtek.Provider);
        Assert.Equal("MEDIA", realtek.Class);
        Assert.Equal("08/05/2013,6.1.7601.5", realtek.DriverVer);
        Assert.Equal(new[] { @"USB\VID_0BDA&PID_2838" }, realtek.HardwareIds);
        Assert.Equal(new[] { "RTL2832UUSB" }, realtek.Services);
        Assert.True(TvTunerDriverPackages.IsRealtekTvTunerPackage(realtek));
        // Each look-alike changes one field and is rejected: a provider string with extra words, a
        // different published name, an extra WinUSB service, or an id that only starts with the
        // right one.
        Assert.False(TvTunerDriverPackages.IsRealtekTvTunerPackage(realtek with { Provider = "Realtek via libwdi" }));
        Assert.False(TvTunerDriverPackages.IsRealtekTvTunerPackage(realtek with { PublishedName = "rtl2832u.inf" }));
        Assert.False(TvTunerDriverPackages.IsRealtekTvTunerPackage(realtek with { Services = new[] { "RTL2832UUSB", "WinUSB" } }));
        Assert.False(TvTunerDriverPackages.IsRealtekTvTunerPackage(realtek with { HardwareIds = new[] { @"USB\VID_0BDA&PID_28380" } }));
    }

    [Fact]
    public void PolicyBlock_knows_policy_codes_and_names_the_first_blocked_file()
    {
        Assert.True(PolicyBlock.IsPolicyError(4551));
        Assert.False(PolicyBlock.IsPolicyError(5));
        // The first line that reports a block decides, even when a later line names a file: this
        // wording maps to wdi-simple.exe and the group-policy line to installer_x64.exe.
        Assert.Equal("wdi-simple.exe", PolicyBlock.BlockedFileFromDriverOutput(new[] {
            "Extracting driver files", "Smart App Control blocked a file", "An Application Control policy has blocked installer_x64.exe" }));
        Assert.Equal("installer_x64.exe", PolicyBlock.BlockedFileFromDriverOutput(new[] { "The installer was blocked by group policy" }));
        // Output with no block line gives null.
        Assert.Null(PolicyBlock.BlockedFileFromDriverOutput(new[] { "Installing driver", "Success" }));
        // A blank file name still yields the generic message.
        Assert.Contains("blocked a part of ZaldeFen.", PolicyBlock.Message(" "));
    }

    [Fact]
    public void Quote_keeps_each_argument_whole_for_the_child()
    {
        // Quote follows the Windows command-line rules: an empty argument becomes a quoted pair, a
        // plain one stays bare, backslashes before a quote are doubled and the quote escaped, and
        // a trailing backslash is doubled before the closing quote.
        Assert.Equal("\"\"", ProcessArguments.Quote(""));
        Assert.Equal("plain", ProcessArguments.Quote("plain"));
        Assert.Equal("\"a\\\\\\\"b c\"", ProcessArguments.Quote("a\\\"b c"));
        Assert.Equal("\"C:\\dir name\\\\\"", ProcessArguments.Quote("C:\\dir name\\"));
    }

    [Fact]
    public void AtomicJsonFile_replaces_an_existing_file_and_leaves_no_temporary_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welmeren-json-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "receiver-driver-repair.json");
        // The second write replaces an existing file, and afterwards only the target file is left
        // in the folder.
        AtomicJsonFile.Write(path, "{\"state\":\"old\"}");
        AtomicJsonFile.Write(path, "{\"state\":\"checked\"}");
        Assert.Equal("{\"state\":\"checked\"}", File.ReadAllText(path));
        Assert.Equal(new[] { path }, Directory.GetFiles(dir));
    }
}
