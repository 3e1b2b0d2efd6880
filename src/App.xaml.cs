using System.Windows;

namespace MA2Workbench;

public partial class App : Application
{
    /// <summary>命令行指定的项目文件或文件夹。</summary>
    public static string? RequestedProjectFile { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        RequestedProjectFile = e.Args.FirstOrDefault();
        base.OnStartup(e);
    }
}
