using System.IO.Compression;

namespace Shared;

public static class DownloadHelper
{
    private static readonly HttpClient Client = new HttpClient();

    /// <summary>
    /// Fetches {DownloadBaseUrl}/{name}.zip and extracts it into the folder, overwriting files.
    /// Progress is (fraction 0 to 1, status text). Never throws: a failure returns its message.
    /// </summary>
    public static async Task<(bool Ok, string Error)> DownloadAndExtractAsync(
        string name, string folder, IProgress<(double, string)> progress)
    {
        try
        {
            using HttpResponseMessage response = await Client.GetAsync(
                $"{Constants.DownloadBaseUrl}/{name}.zip", HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;

            using MemoryStream zipData = new MemoryStream();
            using Stream body = await response.Content.ReadAsStreamAsync();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer)) > 0)
            {
                zipData.Write(buffer, 0, read);
                // Without a length the bar waits at 0 until the download is whole.
                double fraction = length > 0 ? (double)zipData.Length / length.Value : 0;
                progress.Report((fraction, $"Downloading {name}... {zipData.Length / 1024} KB"));
            }

            progress.Report((1, $"Extracting {name}..."));
            zipData.Position = 0;
            using ZipArchive archive = new ZipArchive(zipData);
            archive.ExtractToDirectory(folder, overwriteFiles: true);
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Copies each file at the top of the Sidekick folder into the program folder.</summary>
    public static void CopySidekickFiles(string programFolder)
    {
        foreach (string file in Directory.GetFiles(Constants.DefaultParentFolder))
        {
            File.Copy(file, Path.Combine(programFolder, Path.GetFileName(file)), overwrite: true);
        }
    }
}
