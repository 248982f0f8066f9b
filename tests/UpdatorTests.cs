using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Runs the built updator.exe with mono in a temp folder, serves the new version on 127.0.0.1,
// and presses its buttons with xdotool. One class, so the tests run one after another.
public class UpdatorTests : IDisposable, IClassFixture<UpdatorTests.Display>
{
	// Xvfb resets, and refuses clients for a moment, whenever its last client leaves: one client stays through all tests.
	public sealed class Display : IDisposable
	{
		private readonly Process client = Process.Start("xdotool", "sleep 600");

		public void Dispose()
		{
			client.Kill();
			client.WaitForExit(5000);
		}
	}

	private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	private readonly byte[] newApp = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.exe"));
	private readonly HttpListener server = new HttpListener();
	private readonly List<Process> started = new List<Process>();
	private readonly string url;

	public UpdatorTests()
	{
		Directory.CreateDirectory(dir);
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updator.exe"), In("updator.exe"));
		File.WriteAllText(In("app.exe"), "old");
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		int port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		server.Prefixes.Add("http://127.0.0.1:" + port + "/");
		url = server.Prefixes.Single() + "app.exe";
		server.Start();
	}

	public void Dispose()
	{
		foreach (var p in started.Where(p => !p.HasExited))
		{
			p.Kill();
			p.WaitForExit(5000);
		}
		server.Close();
		Directory.Delete(dir, true);
	}

	// Serves the new app.exe; with hold, sends part of it and then a byte at a time, until the client is gone.
	private Task Serve(bool hold = false) => Task.Run(() =>
	{
		var response = server.GetContext().Response;
		response.ContentLength64 = hold ? 1000000 : newApp.Length;
		response.OutputStream.Write(newApp, 0, hold ? 100 : newApp.Length);
		for (int i = 0; hold && i < 300; i++)
		{
			Thread.Sleep(100);
			response.OutputStream.Write(newApp, 0, 1);
		}
		response.Close();
	});

	private Process Start(string file, string args)
	{
		var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
		started.Add(p);
		return p;
	}

	private Process Updator(string fileURL) => Start("mono", "updator.exe \"" + fileURL + "\" app App");

	// The id of the shown window whose name is exactly name (xdotool's search ignores case).
	private string Find(string name)
	{
		for (int i = 0; i < 100; i++)
		{
			foreach (string id in Xdotool("search --onlyvisible --name \"^" + name + "$\"").Split('\n').Where(id => id != ""))
				if (Xdotool("getwindowname " + id) == name)
					return id;
			Thread.Sleep(200);
		}
		throw new TimeoutException("No window " + name);
	}

	private void Click(string name) => Xdotool("mousemove --window " + Find(name) + " 10 10 sleep 0.3 click 1");

	private string Xdotool(string args)
	{
		var p = Start("timeout", "10 xdotool " + args);
		string output = p.StandardOutput.ReadToEnd().Trim();
		p.WaitForExit();
		return output;
	}

	private string In(string file) => Path.Combine(dir, file);

	private static void WaitFor(Func<bool> done)
	{
		for (int i = 0; i < 100 && !done(); i++)
			Thread.Sleep(200);
		Assert.True(done());
	}

	[Fact]
	public void Update()
	{
		Serve();
		Assert.True(Updator(url + "   ").WaitForExit(20000));
		Assert.Equal(newApp, File.ReadAllBytes(In("app.exe")));
		Assert.False(File.Exists(In("dl.exe")));
		WaitFor(() => File.Exists(In("started.txt")));

		// A download that the server refuses, then an app.exe that cannot be replaced: each shows that the update failed.
		Task.Run(() => { var response = server.GetContext().Response; response.StatusCode = 404; response.Close(); });
		var failed = Updator(url);
		Find("Update failed.");
		Click("close");
		Assert.True(failed.WaitForExit(20000));
		File.Delete(In("app.exe"));
		Directory.CreateDirectory(In("app.exe"));
		Serve();
		failed = Updator(url);
		Find("Update failed.");
		Click("close");
		Assert.True(failed.WaitForExit(20000));
	}

	[Fact]
	public async Task CancelDownload()
	{
		var serving = Serve(hold: true);
		var updator = Updator(url);
		WaitFor(() => File.Exists(In("dl.exe")));
		Click("cancel");
		Find("Update was cancelled.");
		await Assert.ThrowsAnyAsync<Exception>(() => serving); // cancelling ends the connection
		Assert.Equal("old", File.ReadAllText(In("app.exe")));
		Click("close");
		Assert.True(updator.WaitForExit(20000));
	}

	[Fact]
	public void ApplicationStillRunning()
	{
		File.Copy("/bin/sleep", In("app"));
		var app = Start(In("app"), "60");
		Serve();
		var updator = Updator(url);
		Find("Close App");
		Click("Cancel");
		Find("Update was cancelled.");
		Assert.Equal("old", File.ReadAllText(In("app.exe")));
		Click("close");
		Assert.True(updator.WaitForExit(20000));

		Serve();
		updator = Updator(url);
		Find("Close App");
		app.Kill();
		Assert.True(app.WaitForExit(5000));
		Click("OK");
		Assert.True(updator.WaitForExit(20000));
		Assert.Equal(newApp, File.ReadAllBytes(In("app.exe")));
	}

	[Fact]
	public void NoFileURL()
	{
		foreach (string fileURL in new[] { "nothing", "http://blank.com" })
		{
			var updator = Updator(fileURL);
			Find("No file URL.");
			Click("close");
			Assert.True(updator.WaitForExit(20000));
		}
	}
}
