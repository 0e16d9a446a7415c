/*
 * Runs the program's jobs end to end against a machine described by files. Machine writes the
 * device and service lists into a fresh temp folder, then points STUB_WINDOWS, the current
 * directory and AppPaths.DriverDirectory at that folder. Each test then drives one entry point
 * (the self-test, the window, the install runner, the repair or the package removal). It checks
 * both what that entry point returns and what it changed in those files. Because this setup is
 * process-wide state, the assembly attribute makes the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using WelmerenDriverSetup;
using Xunit;
using ZaldeFen;
using ZaldeFen.Core;

// The stand-in machine is process state (STUB_WINDOWS, the current directory, AppPaths.DriverDirectory).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job, each on a stand-in machine of its own (stubs/StubMachine.cs).
public class JobTests
{
    /// <summary>
    /// Records use devices.txt's id,service,code layout: the first receiver is bound to the
    /// TV-tuner service with code 0, the second has no service and code 28.
    /// </summary>
    const string TvReceiver = @"USB\VID_0BDA&PID_2838\00000001,RTL2832UUSB,0";
    const string NoDriverReceiver = @"USB\VID_0BDA&PID_2832\00000002,,28";

    // pnputil.exe, the stand-in the build copies beside the tests, is started by its bare name.
    static JobTests() =>
        Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    /// <summary>
    /// Each call makes a new folder, so no test sees files left by another.
    /// </summary>
    static string Machine(params string[] devices)
    {
        var dir = Path.Combine(Path.GetTempPath(), "welmeren-machine-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "INF"));
        File.WriteAllLines(Path.Combine(dir, "devices.txt"), devices);
        // The agent service starts Running, so a test can see whether a job stopped it.
        File.WriteAllText(Path.Combine(dir, "services.txt"), DriverSetupLogic.AgentServiceName + ",Running\n");
        Environment.SetEnvironmentVariable("STUB_WINDOWS", dir);
        Environment.CurrentDirectory = dir;
        // DriverDirectory is placed inside the machine folder, so a test can look there for an
        // extracted wdi-simple.exe.
        AppPaths.DriverDirectory = Path.Combine(dir, "driver-setup");
        return dir;
    }

    [Fact]
    public void SelfTest_lists_the_receivers_and_plan_and_fails_on_the_stand_in_payload()
    {
        Machine(TvReceiver, NoDriverReceiver);
        var output = new StringWriter();
        // false means not elevated; the exit code is 1 because the payload check refuses the
        // embedded helper, as the FAILED line below shows.
        Assert.Equal(1, DriverSetupRunner.SelfTest(output, false));
        var text = output.ToString();
        Assert.Contains("RTL2832U receiver (0BDA:2838): TV-tuner driver (RTL2832UUSB)", text);
        Assert.Contains("RTL2832U receiver (0BDA:2832): No driver", text);
        // Both receivers get a target: one for the TV-tuner driver and one for the missing driver.
        Assert.Contains("plan: 2 target(s)", text);
        Assert.Contains("service welmeren-agent: Running (not touched)", text);
        Assert.Contains("payload FAILED: " + WdiPayload.RefusedText, text);
        Assert.EndsWith("SELF-TEST FAIL" + Environment.NewLine, text);
    }

    [Fact]
    public void SetupForm_lists_a_tv_tuner_receiver_and_holds_Install_until_consent()
    {
        Machine(TvReceiver);
        using var form = new SetupForm();
        // Show is needed because a control reports Visible as false while its form is hidden; the
        // rows were already read in the constructor.
        form.Show();
        var row = form.Receivers.Items.Cast<System.Windows.Forms.ListViewItem>().Single();
        Assert.Equal("RTL2832U receiver (0BDA:2838)", row.Text);
        Assert.Equal("TV-tuner driver (RTL2832UUSB)", row.SubItems[1].Text);
        Assert.True(form.TvConsent.Visible);
        // With a TV-tuner target, Install stays off until consent is ticked, and the
        // CheckedChanged handler then turns it on.
        Assert.False(form.InstallButton.Enabled);
        form.TvConsent.Checked = true;
        Assert.True(form.InstallButton.Enabled);
    }

    [Fact]
    public void Install_stops_at_the_refused_payload_and_leaves_the_feeder_running()
    {
        var dir = Machine(TvReceiver);
        // A Progress with no handler drops the reported steps, so the run needs no window.
        var result = DriverSetupRunner.Run(new Progress<string>());
        Assert.False(result.Ok);
        Assert.Equal(WdiPayload.RefusedText, result.Text);
        // services.txt still shows the agent service as Running, so the refusal came before any
        // service was stopped.
        Assert.Equal("welmeren-agent,Running", File.ReadAllText(Path.Combine(dir, "services.txt")).Trim());
        // No wdi-simple.exe remains in DriverDirectory after the refusal.
        Assert.False(File.Exists(Path.Combine(AppPaths.DriverDirectory, "wdi-simple.exe")));
    }

    [Fact]
    public void Repair_behind_the_payload_check_puts_a_receiver_with_no_driver_on_WinUSB()
    {
        var dir = Machine(NoDriverReceiver);
        Directory.CreateDirectory(AppPaths.DriverDirectory);
        // The helper is copied in directly, so ReceiverDriverRepair.Run is exercised without the
        // hash and signer check that Extract applies.
        using (var helper = typeof(DriverSetupLogic).Assembly.GetManifestResourceStream("wdi-simple.exe")!)
        using (var file = File.Create(Path.Combine(AppPaths.DriverDirectory, "wdi-simple.exe"))) helper.CopyTo(file);
        // Besides the exit code 0, Run leaves its overall state and per-target outcomes in
        // LastState and LastOutcomes.
        Assert.Equal(0, ReceiverDriverRepair.Run());
        Assert.Equal("checked", ReceiverDriverRepair.LastState);
        var outcome = Assert.Single(ReceiverDriverRepair.LastOutcomes!);
        Assert.Equal("verified-winusb", outcome.GetType().GetProperty("Result")!.GetValue(outcome));
        // The helper bound the receiver to WinUSB and cleared its error code to 0 in devices.txt.
        Assert.Equal(@"USB\VID_0BDA&PID_2832\00000002,WinUSB,0", File.ReadAllText(Path.Combine(dir, "devices.txt")).Trim());
        // The same outcome is written to the JSON report, with the target's pid as a string.
        using var report = JsonDocument.Parse(File.ReadAllText(AppPaths.ReceiverDriverRepairReport));
        var target = Assert.Single(report.RootElement.GetProperty("targets").EnumerateArray());
        Assert.Equal("verified-winusb", target.GetProperty("result").GetString());
        Assert.Equal("2832", target.GetProperty("pid").GetString());
    }

    [Fact]
    public void RemoveAll_removes_the_Realtek_tv_tuner_package_and_keeps_libwdi_WinUSB_package()
    {
        var dir = Machine(TvReceiver);
        // oem3.inf is the TV-tuner package from RuleTests, while oem4.inf names the same hardware
        // id but installs WinUSB, so it must be kept.
        File.WriteAllText(Path.Combine(dir, "INF", "oem3.inf"), RuleTests.RealtekInf);
        File.WriteAllText(Path.Combine(dir, "INF", "oem4.inf"),
            "[Version]\nSignature=\"$Windows NT$\"\nClass=\"Universal Serial Bus devices\"\nProvider=\"libwdi\"\n" +
            "[Devices.NTamd64]\n\"RTL2832U\" = USB_Install, USB\\VID_0BDA&PID_2838\n[USB_Install.Services]\nAddService = WinUSB, 0x00000002, WinUSB_ServiceInstall\n");
        var removed = Assert.Single(TvTunerDriverRemoval.RemoveAll());
        Assert.Equal("oem3.inf", removed.GetType().GetProperty("InfName")!.GetValue(removed));
        Assert.Equal("removed", removed.GetType().GetProperty("State")!.GetValue(removed));
        // Only oem3.inf was deleted, through pnputil /delete-driver, leaving oem4.inf in the
        // driver store.
        Assert.Equal(new[] { "oem4.inf" }, Directory.GetFiles(Path.Combine(dir, "INF")).Select(Path.GetFileName));
    }
}
