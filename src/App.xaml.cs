using System.Windows;

namespace AstraTracePro.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Stops the article workspace's local web server, if one was started, when the program exits.
    /// </summary>
    private void OnExit(object sender, ExitEventArgs e) => WebWorkspace.Stop();
}
