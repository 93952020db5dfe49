/*
 * Runs the built program end to end in a temporary working directory that holds a cache folder and
 * a folder of images to serve, then checks the files and terminal text it leaves behind. Each test
 * instance gets its own temp directory from the field initializer, and the constructor creates
 * both folders before any test writes into them. Run starts the image server, waits until it
 * accepts connections, launches the program in a terminal, feeds it one keypress, and kills the
 * server afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ImageMagick;
using Xunit;

public class ProgramTests
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly string Work = Directory.CreateTempSubdirectory().FullName;

    // On Linux the program's Windows path is one folder with that literal name under the working directory.
    private const string CacheDir = @"C:\ProgramData\GOG.com\Galaxy\webcache";
    private string Cache => Path.Combine(Work, CacheDir);
    private string Served => Path.Combine(Work, "served");

    public ProgramTests()
    {
        Directory.CreateDirectory(Cache);
        Directory.CreateDirectory(Served);
    }

    // Runs the built program in a terminal from the working directory, with the stand-in image server on a
    // free port and stubs/ first on PATH, answers the prompt with key and returns what the terminal showed.
    private string Run(string key)
    {
        // Binding port 0 makes the OS pick a free port, and the listener is stopped right away so
        // the image server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = Process.Start(Path.Combine(Root, "stubs", "image-server"), [Served, port.ToString()]);
        try
        {
            // Tries to connect every 100 ms; once 100 attempts have failed, the filter turns
            // false, so the SocketException escapes and the run fails after about ten seconds.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using var probe = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }

            var dll = Path.Combine(AppContext.BaseDirectory, "Program.dll");
            // script -qec runs the command quietly in a pseudo-terminal and passes on its exit
            // code, writing the typescript to /dev/null, so the program sees a terminal while its
            // output is still captured.
            var start = new ProcessStartInfo("script", ["-qec", $"dotnet '{dll}'", "/dev/null"])
            {
                WorkingDirectory = Work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["IMAGES_URL"] = $"http://127.0.0.1:{port}";
            // With stubs first on PATH, commands such as xdg-open resolve to the stub before any
            // system copy.
            start.Environment["PATH"] = $"{Path.Combine(Root, "stubs")}:{start.Environment["PATH"]}";
            using var program = Process.Start(start)!;
            program.StandardInput.Write(key);
            // Closing stdin after the key gives the program end of input if it reads again.
            program.StandardInput.Close();
            var output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return output;
        }
        finally
        {
            // Killing the server in finally keeps it from outliving a run that threw.
            server.Kill();
        }
    }

    [Fact]
    public void RepairsTheWebCacheAndDeclinesTheDonation()
    {
        Directory.CreateDirectory(Path.Combine(Cache, "sub"));
        // a and sub/b get image bodies from the server, missing gets none and should be deleted,
        // broken gets a body that is not an image, and empty.png checks that a non-WebP file is
        // left empty.
        foreach (var name in new[] { "a.webp", "sub/b.webp", "missing.webp", "broken.webp", "empty.png" })
        {
            File.WriteAllBytes(Path.Combine(Cache, name), []);
        }
        File.WriteAllText(Path.Combine(Cache, "full.webp"), "kept");
        // Served as PNG, so a WebP file afterwards shows that the program re-encoded the body.
        new MagickImage(MagickColors.Red, 4, 4).Write(Path.Combine(Served, "a.webp"), MagickFormat.Png);
        new MagickImage(MagickColors.Blue, 4, 4).Write(Path.Combine(Served, "b.webp"), MagickFormat.Png);
        File.WriteAllText(Path.Combine(Served, "broken.webp"), "no image");

        var output = Run("n");

        Assert.Equal(MagickFormat.WebP, new MagickImageInfo(Path.Combine(Cache, "a.webp")).Format);
        Assert.Equal(MagickFormat.WebP, new MagickImageInfo(Path.Combine(Cache, "sub/b.webp")).Format);
        Assert.False(File.Exists(Path.Combine(Cache, "missing.webp")));
        Assert.Equal(0, new FileInfo(Path.Combine(Cache, "broken.webp")).Length);
        Assert.Contains($"Error processing file {CacheDir}/broken.webp", output);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(Cache, "full.webp")));
        Assert.Equal(0, new FileInfo(Path.Combine(Cache, "empty.png")).Length);
        Assert.Contains("100%", output);
        // a and sub/b count as replaced and missing as deleted, while broken is in neither total.
        Assert.Contains("Total replaced images: 2", output);
        Assert.Contains("Total deleted images: 1", output);
        Assert.DoesNotContain("https://donate.dordara.com", output);
    }

    [Fact]
    public void EnterOpensTheDonationPage()
    {
        // The carriage return acts as Enter at the prompt, and the xdg-open stub echoes its
        // argument, so this text shows the program tried to open the donation page.
        Assert.Contains("xdg-open: https://donate.dordara.com", Run("\r"));
    }
}
