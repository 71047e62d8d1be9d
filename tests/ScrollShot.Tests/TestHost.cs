/*
 * Hosts Windows Forms tests on one shared background STA thread and gives them helpers for
 * polling, setting a file aside, and starting or stopping the program and the Python helper
 * servers. Host creates a hidden form the first time it is asked, and that form is the target that
 * Invoke and BeginInvoke post work to. Ui and OnUi move work onto that thread, and Until polls
 * from inside async test bodies. Serve pairs with Stop: Serve returns null when the port already
 * answers, and Stop ignores null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScrollShot.Tests {
  // Runs forms on a UI thread of their own, finds the stand-ins and starts them.
  static class TestHost {
    // Mono's Windows Forms keeps to one UI thread per process, so every test's form runs on this one.
    static Form host;
    /// <summary>
    /// Forcing the Handle before Set gives Invoke on the returned form a window to post to, and the
    /// lock keeps two first callers from starting two UI threads.
    /// </summary>
    static Form Host() {
      lock (typeof(TestHost)) {
        if (host != null) return host;
        var ready = new ManualResetEventSlim();
        // Application.Run with no form keeps the message loop running for the life of the process,
        // and IsBackground lets the test process exit without ending that loop.
        var thread = new Thread(() => { host = new Form(); var handle = host.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start(); ready.Wait();
        return host;
      }
    }
    /// <summary>
    /// Invoke blocks the caller until work has run on the UI thread, then the result is cast back
    /// to T.
    /// </summary>
    public static T OnUi<T>(Func<T> work) { return (T)Host().Invoke(work); }
    /// <summary>
    /// The whole test runs on the UI thread while the caller blocks on done, and each await hands
    /// control back to the message loop so the form keeps painting and handling events.
    /// </summary>
    public static void Ui(Func<Form> make, Func<Form, Task> body) {
      var done = new TaskCompletionSource<bool>();
      Host().BeginInvoke(new Action(async () => {
        Form form = null;
        try {
          form = make();
          var shown = new TaskCompletionSource<bool>();
          form.Shown += delegate { shown.TrySetResult(true); };
          // Waiting for Shown means body only starts once the form is on screen.
          form.Show(); await shown.Task;
          await body(form);
          // The form closes before done is set, so the next Ui call starts after it is gone, and a
          // failure in make, Show or body also closes it and is passed to done.
          form.Close(); done.TrySetResult(true);
        } catch (Exception e) { if (form != null) form.Close(); done.TrySetException(e); }
      }));
      // Wait rethrows a failure from the UI thread wrapped in an AggregateException.
      if (!done.Task.Wait(120000)) throw new TimeoutException("UI test did not finish");
    }
    public static async Task Until(Func<bool> condition, string what) {
      // This checks up to 100 times, 100 ms apart, so the condition gets about ten seconds, and
      // the check after the loop decides the outcome.
      for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
      if (!condition()) throw new TimeoutException(what);
    }
    // Runs body with the user's file set aside, and puts the file back afterwards.
    public static void SetAside(string file, Action body) {
      var kept = File.Exists(file) ? File.ReadAllText(file) : null;
      // When there was no file before, the file is deleted again afterwards, so nothing body wrote
      // outlives it.
      try { File.Delete(file); body(); } finally { if (kept != null) File.WriteAllText(file, kept); else File.Delete(file); }
    }
    public static string Output => AppDomain.CurrentDomain.BaseDirectory;
    public static string Stubs {
      get {
        var dir = new DirectoryInfo(Output);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs");
      }
    }
    public static Process Start(string file, string arguments, bool redirect = false) {
      // UseShellExecute must be false for the output streams to be redirected.
      return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = redirect, RedirectStandardError = redirect });
    }
    public static Process Program(string arguments) { return Start("mono", "\"" + Path.Combine(Output, "ScrollShot.exe") + "\" " + arguments); }
    public static bool Listening(string host, int port) {
      // Opening a connection is the whole probe, and the client is closed straight away.
      try { using (var client = new TcpClient(host, port)) return true; } catch (SocketException) { return false; }
    }
    // Starts a Python stand-in unless one is already listening, and waits for its port.
    public static Process Serve(string script, string arguments, string host, int port) {
      if (Listening(host, port)) return null;
      var process = Start("python3", "\"" + Path.Combine(Stubs, script) + "\" " + arguments);
      // This waits up to about ten seconds and returns the process even if the port never opens.
      for (int i = 0; i < 100 && !Listening(host, port); i++) Thread.Sleep(100);
      return process;
    }
    public static void Stop(Process process) {
      if (process == null) return;
      // InvalidOperationException covers a process that cannot be queried any more.
      try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) {}
      process.Dispose();
    }
  }
}
