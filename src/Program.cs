/*
 * Finds every zero-length .webp file under the cache directory, downloads an image with the same
 * base name from the image server and re-encodes it over the empty file. Downloads run
 * concurrently through one shared HttpClient. Each one that finishes bumps an atomic counter that
 * redraws a console progress bar. Files the server answers with a non-success status are deleted
 * only after all downloads end, then the totals are printed and a keypress prompt may open a
 * donation page.
 */
using System.Collections.Concurrent;
using ImageMagick;

internal class Program
{
    private const string TargetDir = @"C:\ProgramData\GOG.com\Galaxy\webcache";
    /// <summary>
    /// The IMAGES_URL environment variable, when set, replaces the default server base address.
    /// </summary>
    private static readonly string UrlBase = Environment.GetEnvironmentVariable("IMAGES_URL") ?? "https://images.gog.com";
    private const string DonationUrl = "donate.dordara.com";

    private static readonly HttpClient client = new();
    /// <summary>
    /// Concurrent bags are needed because many DownloadAndConvert calls add to them at the same
    /// time.
    /// </summary>
    private static readonly ConcurrentBag<string> ReplacedFiles = new();
    private static readonly ConcurrentBag<string> DeletedFiles = new();

    /// <summary>
    /// Set in Main before any download starts, so UpdateProgress can divide by it.
    /// </summary>
    private static int TotalTasks;
    private static int CompletedTasks = 0;

    private static async Task Main()
    {
        Console.WriteLine(@"Searching and replacing broken images in C:\ProgramData\GOG.com\Galaxy\webcache...");

        // Only files of exactly 0 bytes count as broken; non-empty files are left alone.
        var zeroSizeFiles = Directory.GetFiles(TargetDir, "*.webp", SearchOption.AllDirectories).Where(f => new FileInfo(f).Length == 0).ToArray();

        TotalTasks = zeroSizeFiles.Length;

        // Every download starts at once with no throttling, and WhenAll waits for all of them.
        await Task.WhenAll(zeroSizeFiles.Select(DownloadAndConvert));

        // Deleting after WhenAll ensures no file is removed while a download may still write to
        // it.
        Parallel.ForEach(DeletedFiles, file =>
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting file {file}: {ex.Message}");
            }
        });

        DisplayResults();
    }

    private static async Task DownloadAndConvert(string file)
    {
        var filenameWithoutExt = Path.GetFileNameWithoutExtension(file);
        // For example, a cache file abc.webp is requested as abc.webp under UrlBase with the
        // gamesdb namespace query.
        var url = $"{UrlBase}/{filenameWithoutExt}.webp?namespace=gamesdb";

        try
        {
            using var response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                // A body that is not a decodable image throws here and goes to the catch, leaving
                // the empty file in place.
                using var webpImage = new MagickImage(await response.Content.ReadAsStreamAsync());
                webpImage.Write(file, MagickFormat.WebP);
                ReplacedFiles.Add(file);
            }
            else
            {
                DeletedFiles.Add(file);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error processing file {file}: {ex.Message}");
        }

        UpdateProgress();
    }

    private static void UpdateProgress()
    {
        var completed = Interlocked.Increment(ref CompletedTasks);
        // Example: 3 of 8 done gives 0.375 × 100 = 37.5, which is truncated to 37.
        var percentage = (int)((double)completed / TotalTasks * 100);
        percentage = Math.Max(0, Math.Min(100, percentage));
        ProgressBar.Display(percentage);
    }

    private static void DisplayResults()
    {
        Console.WriteLine("DONE.");
        Console.WriteLine();
        Console.WriteLine($"Total replaced images: {ReplacedFiles.Count}");
        Console.WriteLine($"Total deleted images: {DeletedFiles.Count}");
        Console.WriteLine();

        // Display final console message
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("It worked? Great! Happy gaming!");
        Console.ResetColor();
        Console.Write("Say thank you with a small donation: ");
        Console.ForegroundColor = ConsoleColor.DarkGreen;
        Console.WriteLine(DonationUrl);
        Console.ResetColor();
        Console.WriteLine();

        Console.Write("Would you like to open donate.dordara.com? (Y/N, default is Y) ");
        var response = Console.ReadKey();

        // Enter and Space also accept, matching the stated default of Y; any other key skips.
        if (response.Key == ConsoleKey.Y || response.Key == ConsoleKey.Enter || response.Key == ConsoleKey.Spacebar)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://donate.dordara.com")
            {
                UseShellExecute = true
            });
        }

        Console.WriteLine();
    }

    public static class ProgressBar
    {
        private const int TotalBlocks = 50;
        private const char ProgressBlock = '■';

        public static void Display(int percentage)
        {
            // Example: 37% gives 0.37 × 50 = 18.5, truncated to 18 blocks followed by 32 spaces.
            int completedBlocks = (int)((percentage / 100.0) * TotalBlocks);
            string progressBar = new string(ProgressBlock, completedBlocks) + new string(' ', TotalBlocks - completedBlocks);

            // The carriage return redraws the bar in place, and the percentage is right-aligned to
            // three characters.
            Console.Write($"\r[{progressBar}] {percentage,3}%");

            // The line is ended only at 100, so later output starts on a fresh line.
            if (percentage >= 100)
            {
                Console.WriteLine(); // Complete the progress bar line
            }
        }
    }
}
