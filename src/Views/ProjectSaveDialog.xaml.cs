/*
 * Modal dialog that collects a project name and a parent folder, shows a live preview of the
 * resulting project file path, and closes with DialogResult true only when the name passes
 * validation. WorkbenchProjectService.ValidateProjectName rejects a name by throwing
 * ArgumentException, and both the preview and the save handler catch it. After a true result,
 * callers read ProjectName and DestinationPath.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

public partial class ProjectSaveDialog : Window
{
    public ProjectSaveDialog(string projectName, string parentFolder)
    {
        InitializeComponent();
        ProjectNameBox.Text = projectName;
        ParentFolderBox.Text = parentFolder;
        // Runs once here so the preview and the Save button match the initial values before any
        // edit.
        UpdateResult();
        ProjectNameBox.Focus();
        ProjectNameBox.SelectAll();
    }

    public string ProjectName => WorkbenchProjectService.ValidateProjectName(ProjectNameBox.Text);
    public string DestinationPath => Path.Combine(ParentFolderBox.Text, ProjectName);

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择项目文件夹的保存位置",
            InitialDirectory = Directory.Exists(ParentFolderBox.Text) ? ParentFolderBox.Text : null
        };
        if (dialog.ShowDialog() != true) return;
        ParentFolderBox.Text = dialog.FolderName;
        UpdateResult();
    }

    private void Input_OnChanged(object sender, TextChangedEventArgs e) => UpdateResult();

    private void UpdateResult()
    {
        // TextChanged can fire while InitializeComponent is still setting box text, before these
        // elements are assigned; returning early avoids a null dereference.
        if (ResultPathText is null || SaveButton is null) return;
        try
        {
            var name = WorkbenchProjectService.ValidateProjectName(ProjectNameBox.Text);
            ResultPathText.Text = string.IsNullOrWhiteSpace(ParentFolderBox.Text)
                ? "请先选择保存位置"
                : "项目文件：" + WorkbenchProjectService.GetProjectFilePath(Path.Combine(ParentFolderBox.Text, name), name);
            // A valid name with a blank folder still leaves Save disabled.
            SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(ParentFolderBox.Text);
        }
        catch (ArgumentException ex)
        {
            ResultPathText.Text = ex.Message;
            SaveButton.IsEnabled = false;
        }
    }

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reading DestinationPath re-runs name validation. The value is discarded; only a
            // thrown ArgumentException matters, and it keeps the dialog open.
            _ = DestinationPath;
            DialogResult = true;
        }
        catch (ArgumentException ex)
        {
            ThemedMessageBox.Show(ex.Message, "项目名称", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
