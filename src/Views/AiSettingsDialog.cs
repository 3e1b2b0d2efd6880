/*
 * Edits the endpoint settings for two AI services, one for script analysis and one for images,
 * built as two sections by Section. Preview mode starts from new defaults instead of loading
 * stored settings. Save copies every section's fields into its config and saves any keys that were
 * typed. It then writes the whole settings object and closes only if nothing threw. Test and clear
 * also copy the address from the form into the config object, so those edits reach the in-memory
 * settings even before Save.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Threading = System.Threading.Tasks;

namespace MA2Workbench.Views;

public sealed class AiSettingsDialog : Window
{
    /// <summary>
    /// One entry per Section call, in display order. References and Size are null for the text
    /// section, and Image selects which credential target and stored key apply.
    /// </summary>
    private readonly List<(AiEndpointSettings Config, TextBox Address, TextBox Model, PasswordBox Key, bool Image, CheckBox? References, TextBox? Size)> _values = [];
    private readonly AiSettings _settings;
    private readonly TextBlock _status;
    private readonly StackPanel _sections;
    /// <summary>
    /// Cancelled on close so that a connection test still running is abandoned.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    public AiSettingsDialog(bool preview = false)
    {
        AiDialogUi.Theme(this, "设置 · AI 服务", 720, 680);
        _settings = preview ? new AiSettings() : AiSettingsStore.Load();
        var root = new DockPanel { Margin = new Thickness(18) };
        var footer = new StackPanel { }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        _status = AiDialogUi.Label("密钥只保存在本机 Windows 凭据管理器，不随项目或安装包发布。"); footer.Children.Add(_status);
        _sections = new StackPanel(); root.Children.Add(new ScrollViewer { Content = _sections, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Section("剧本分析 AI", _settings.Text, false);
        Section("效果图 AI", _settings.Image, true);
        footer.Children.Add(AiDialogUi.Button("保存设置", (_, _) =>
        {
            try
            {
                // The text section has no size box, so its Size falls back to "1536x1024".
                foreach (var item in _values) { item.Config.BaseUrl = item.Address.Text.Trim(); item.Config.Model = item.Model.Text.Trim(); item.Config.SupportsReferences = item.References?.IsChecked == true; item.Config.Size = item.Size?.Text.Trim() ?? "1536x1024"; AiSettingsStore.Endpoint(item.Config, ""); }
                // Keys are saved after every config is updated, because the credential target is
                // derived from the config. An empty password box skips saving and keeps the key
                // already stored.
                foreach (var item in _values) if (item.Key.Password.Length > 0) AiCredentialStore.Save(AiSettingsStore.CredentialTarget(item.Config, item.Image), item.Key.Password);
                // A failure in any step shows its message in the footer and leaves the dialog
                // open, since DialogResult is set only after a successful save.
                AiSettingsStore.Save(_settings);
                DialogResult = true;
            }
            catch (Exception failure) { _status.Text = failure.Message; }
        }, "SecondaryButton"));
        Content = root;
        Closed += (_, _) => _cancel.Cancel();
    }

    /// <summary>
    /// Adds the labelled controls for one endpoint and registers them in _values for Save. It also
    /// wires that section's test and clear-key buttons to the same config object.
    /// </summary>
    private void Section(string title, AiEndpointSettings config, bool image)
    {
        _sections.Children.Add(AiDialogUi.Label(title));
        _sections.Children.Add(AiDialogUi.Label("API 基础地址（包含 /v1）")); var address = AiDialogUi.Box(config.BaseUrl, false); _sections.Children.Add(address);
        _sections.Children.Add(AiDialogUi.Label("模型名称")); var model = AiDialogUi.Box(config.Model, false); _sections.Children.Add(model);
        _sections.Children.Add(AiDialogUi.Label("API 密钥（留空保留此前保存的密钥）")); var key = new PasswordBox { MinHeight = 32, Margin = new Thickness(0, 0, 0, 6) }; _sections.Children.Add(key);
        CheckBox? references = null; TextBox? size = null;
        if (image)
        {
            references = new CheckBox { Content = "服务支持参考图（百炼自动适配）", IsChecked = config.SupportsReferences, Margin = new Thickness(0, 6, 0, 6) };
            _sections.Children.Add(references);
            _sections.Children.Add(AiDialogUi.Label("图片尺寸，例如 1536x1024 或 1024x1024")); size = AiDialogUi.Box(config.Size, false); _sections.Children.Add(size);
        }
        _values.Add((config, address, model, key, image, references, size));
        var row = new WrapPanel();
        _sections.Children.Add(row);
        row.Children.Add(AiDialogUi.Button("测试连接", async (_, _) =>
        {
            try
            {
                config.BaseUrl = address.Text.Trim(); config.Model = model.Text.Trim();
                using var client = new AiApiClient(); _status.Text = "正在测试…";
                // A key typed in the box is used for the test. Otherwise the stored key for this
                // endpoint is used, so a new key can be tried before saving it.
                await client.TestAsync(config, key.Password.Length > 0 ? key.Password : AiSettingsStore.Key(config, image), _cancel.Token);
                _status.Text = "连接成功，模型列表接口可用。图片生成及参考图能力以实际生成请求为准。";
            }
            catch (OperationCanceledException) { _status.Text = "已取消测试。"; }
            catch (Exception failure) { _status.Text = failure.Message; }
        }, "SecondaryButton"));
        row.Children.Add(AiDialogUi.Button("清除已保存密钥", (_, _) =>
        {
            // The address currently typed decides which stored credential is cleared. The password
            // box is emptied so Save will not store the old text again.
            try { config.BaseUrl = address.Text.Trim(); AiCredentialStore.Clear(AiSettingsStore.CredentialTarget(config, image)); key.Clear(); _status.Text = "该服务的密钥已清除。"; }
            catch (Exception failure) { _status.Text = failure.Message; }
        }, "SecondaryButton"));
    }
}
