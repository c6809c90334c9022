using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
class Program
{
    // Declare localFilePath as a class-level variable
    private static string localFilePath;
    /// <summary>
    /// Captured once at startup, so every path is relative to the working directory rather than the
    /// executable's location.
    /// </summary>
    private static string currentDirectory = Directory.GetCurrentDirectory();
    // Address of the ZIP package to download
    private static string downloadUrl = Environment.GetEnvironmentVariable("BOOTSTRAPPER_URL") ?? "https://downloads.example/bootstrapper/NewID%20Executor.zip";

    // ASCII Art Display
    private static void DisplayAsciiArt()
    {
        // Set ASCII art color
        Console.ForegroundColor = ConsoleColor.DarkRed;

        // Simple ASCII art for NewID
        string asciiArt = @"
███╗   ██╗███████╗██╗    ██╗██╗██████╗ 
████╗  ██║██╔════╝██║    ██║██║██╔══██╗
██╔██╗ ██║█████╗  ██║ █╗ ██║██║██║  ██║
██║╚██╗██║██╔══╝  ██║███╗██║██║██║  ██║
██║ ╚████║███████╗╚███╔███╔╝██║██████╔╝
╚═╝  ╚═══╝╚══════╝ ╚══╝╚══╝ ╚═╝╚═════╝";

        // Print the ASCII art
        Console.WriteLine(asciiArt);
        Console.ResetColor();  // Reset color back to default
        Console.WriteLine();  // Print an empty line
    }

    // Async Main method
    static async Task Main(string[] args)
    {
        // Set the console encoding to UTF-8 to display ASCII art correctly
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // Set the text color to white before starting
        Console.ForegroundColor = ConsoleColor.White;

        // Display ASCII art at startup
        DisplayAsciiArt();


        // The ZIP file is saved in the current directory
        localFilePath = Path.Combine(currentDirectory, "NewID Executor.zip");


        // Failures in deletion, download or extraction all end here, and the process still waits
        // for a key and exits with code 0.
        try
        {
            // Check for old files and delete them if necessary
            CheckAndDeleteOldFiles();

            // Display a message with a 1-second delay before starting the download
            await DisplayMessageWithDelay("Please Wait Until We Download NewID Executor...", 1000);

            // Download the file
            await DownloadFile();

            // Show a loading bar after the download
            for (int i = 1; i <= 100; i++)
            {
                // This bar only fills after the download has finished, taking 100 steps of 50 ms
                // (about 5 s), and does not track transfer progress.
                ShowLoadingBar(i);  // Update loading bar
                await Task.Delay(50);  // Short delay between loading bar steps
            }

            // Display a message with a 1-second delay before starting the extraction
            await DisplayMessageWithDelay("Please Wait Until We Extract The Zip Folder Of NewID Executor...", 1000);

            // Extract the zip file after download completes
            ExtractZipFile();

            // Display success message after the process is complete
            Console.ForegroundColor = ConsoleColor.Green; // Change text color to green for success
            Console.WriteLine("\nDownload and Extraction Complete!");
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred: " + ex.Message);
        }

        Console.WriteLine("\nPress any key to close...");  // This will keep the bootstrapper open until a key is pressed

        // Wait for user input (so the user can read the console output)
        Console.ReadKey();

        // Exit the bootstrapper after pressing any key
        Environment.Exit(0);
    }

    // Function to show a message with a delay and move it to the lower part of the console
    private static async Task DisplayMessageWithDelay(string message, int delayMilliseconds)
    {
        // Set cursor position to the lower part (e.g., row 10 or further down)
        Console.SetCursorPosition(0, 9);

        // Set the color of the message to dark red
        Console.ForegroundColor = ConsoleColor.DarkRed;
        Console.WriteLine(message);  // Print the message

        // Wait for the specified delay in milliseconds
        await Task.Delay(delayMilliseconds);
    }

    private static async Task DownloadFile()
    {
        using (var client = new HttpClient())
        {
            try
            {
                // Download the ZIP file into memory
                var response = await client.GetAsync(downloadUrl);
                // A non-success status throws HttpRequestException here, so no ZIP is written.
                response.EnsureSuccessStatusCode();

                // Save the file to the current directory
                var fileBytes = await response.Content.ReadAsByteArrayAsync();
                // The whole body is held in memory before writing, and any existing file at this
                // path is replaced.
                File.WriteAllBytes(localFilePath, fileBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while downloading the file: " + ex.Message);
                // Rethrows so Main skips extraction; the error is printed here and again by Main.
                throw;
            }
        }
    }
    /// <summary>
    /// Runs before the download so extraction starts from an empty folder, because
    /// ZipFile.ExtractToDirectory without an overwrite flag throws IOException if any target file
    /// already exists. Needs localFilePath set first.
    /// </summary>
    private static void CheckAndDeleteOldFiles()
    {
        // Delete the extracted files directory if it exists
        string extractedFilePath = Path.Combine(currentDirectory, "ExtractedFiles");
        if (Directory.Exists(extractedFilePath))
        {
            Directory.Delete(extractedFilePath, true);
            Console.WriteLine("Old extracted files deleted.");
        }

        // Delete the zip file if it exists
        if (File.Exists(localFilePath))
        {
            File.Delete(localFilePath);
            Console.WriteLine("Old ZIP file deleted.");
        }
    }

    // Show loading bar with percentage
    private static void ShowLoadingBar(int progress)
    {
        // Set the cursor position to a lower line in the console
        Console.SetCursorPosition(0, 10);  // This will show the loading bar below the "Please Wait..." message

        // Set the color of the loading bar to dark red
        Console.ForegroundColor = ConsoleColor.DarkRed;

        Console.Write("[");
        int totalBars = 50;  // Number of characters in the loading bar
        // Truncates toward zero, so progress 37 gives 50 * 0.37 = 18.5, which becomes 18 marks.
        // Progress must stay within 0..100, or the empty-part count goes negative and new string
        // throws.
        int barsFilled = (int)(totalBars * (progress / 100.0));  // Calculate how many bars to fill based on progress
        Console.Write(new string('#', barsFilled));  // Print the filled part
        Console.Write(new string('-', totalBars - barsFilled)); // Print the empty part
        Console.Write($"] {progress}%");
    }

    // Extract the downloaded ZIP file
    private static void ExtractZipFile()
    {
        // Must match the folder CheckAndDeleteOldFiles removes.
        string extractPath = Path.Combine(currentDirectory, "ExtractedFiles");

        // Create directory for extraction
        Directory.CreateDirectory(extractPath);

        // Extract the zip file
        ZipFile.ExtractToDirectory(localFilePath, extractPath);
        Console.WriteLine("Files extracted to: " + extractPath);
    }
}
