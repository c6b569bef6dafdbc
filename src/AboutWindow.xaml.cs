/*
 * Handles the About dialog's buttons. Two open external web pages and four open text documents
 * shipped beside the executable, all through the shell's default handler, and one closes the
 * window. Both helpers catch launch failures, log them under a tag through StabilityService and
 * show a localized warning so the dialog stays open.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ErgoWatchPro.Services;

namespace ErgoWatchPro;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// UseShellExecute = true hands the address to the shell so the default browser opens it;
    /// without it Process.Start would try to run the string as an executable.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StabilityService.Log("AboutOpenUrl", ex);
            MessageBox.Show(LocalizationService.T("UnexpectedError"), "ErgoWatch PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void OpenLocalDocument(string fileName)
    {
        // Resolved against the application's base directory rather than the working directory, so
        // a launch with another working folder still finds the documents.
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        // A missing file is reported with its name above the localized message and is not logged;
        // no process is started.
        if (!File.Exists(path))
        {
            MessageBox.Show(fileName + "\n\n" + LocalizationService.T("FileNotFound"), "ErgoWatch PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Shell execution opens the file with whatever program is associated with its
            // extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StabilityService.Log("AboutOpenLocalDocument", ex);
            MessageBox.Show(LocalizationService.T("UnexpectedError"), "ErgoWatch PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BlogButton_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://www.author-blog.example/blog/");
    }

    private void LinkedInButton_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://www.linkedin.com/in/example-author");
    }

    private void TermsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLocalDocument("TERMS-OF-USE.txt");
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLocalDocument("LICENSE.txt");
    }

    private void ThirdPartyButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLocalDocument("THIRD-PARTY-NOTICES.txt");
    }

    private void PrivacyButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLocalDocument("PRIVACY.txt");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
