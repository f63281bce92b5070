using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NetworkDriveMapper.Tests;

/// <summary>
/// A fresh folder for the stand-in (stubs/wnet_stub.c), named to it by WNET_STUB_DIR, and the
/// window as Program opens it.
/// </summary>
internal sealed class StandIn
{
    internal StandIn(bool shareAnswers = true)
    {
        Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wnet-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("WNET_STUB_DIR", Folder);
        if (shareAnswers)
        {
            ShareAnswers();
        }
    }

    internal string Folder { get; }

    internal string Y => Path.Combine(Folder, "Y");

    internal void ShareAnswers() => Directory.CreateDirectory(Path.Combine(Folder, "DravaviaSql", "DravaviaSQL"));

    internal static MainForm ShowWindow()
    {
        var form = new MainForm(new EventWaitHandle(false, EventResetMode.AutoReset));
        form.Show();
        return form;
    }

    internal static string State(MainForm form) => Cell(form, 1, 2);

    internal static string Detail(MainForm form) => Cell(form, 0, 3);

    /// <summary>What the poll timer does: one more check.</summary>
    internal static void CheckAgain(MainForm form)
    {
        var worker = (YDriveWorker)typeof(MainForm).GetField("_worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        worker.RequestCheck();
    }

    /// <summary>Runs the window's messages until the labels show what the check ends in.</summary>
    internal static void WaitFor(MainForm form, string state, string detailPart)
    {
        WaitUntil(() => State(form) == state && Detail(form).Contains(detailPart), () => State(form) + ": " + Detail(form));
    }

    /// <summary>Runs the window's messages until done holds, failing after 15 s with what was last seen.</summary>
    internal static void WaitUntil(Func<bool> done, Func<string> lastSeen)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Still " + lastSeen());
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    internal static string LogText()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetworkDriveMapper", "mapper.log");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    private static string Cell(MainForm form, int column, int row)
    {
        return ((TableLayoutPanel)form.Controls[0]).GetControlFromPosition(column, row).Text;
    }
}
