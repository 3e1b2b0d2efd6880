/*
 * Edits the scene-level and per-character reference material for one cue, generates a preview
 * image from the image AI service and hands the chosen bitmap back. Store.Scene and
 * Store.Character give objects that the tabs change in place. ReadControls copies text-box edits
 * into them before saving or generating, and store.Save persists them. Generate builds the
 * references and prompt from the store, and for Bailian endpoints packs them into reference
 * sheets. It decodes the reply into a frozen bitmap kept in _preview. Saving a scene reference and
 * applying to the cue both require that preview.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;
using Microsoft.Win32;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Threading = System.Threading.Tasks;

namespace MA2Workbench.Views;

public sealed class AiVisualDialog : Window
{
    /// <summary>
    /// The cue being illustrated. Only Generate reads it, to build the prompt.
    /// </summary>
    private readonly CueCoreRecord _cue;
    /// <summary>
    /// Passed to Store.References so the previous cue can be found when "use previous" is ticked.
    /// </summary>
    private readonly IReadOnlyList<CueCoreRecord> _ordered;
    private readonly TextBox _set = AiDialogUi.Box("", true), _costumes = AiDialogUi.Box("", true), _changes = AiDialogUi.Box("", true);
    private readonly CheckBox _previous = new();
    private readonly TextBlock _status;
    /// <summary>
    /// One entry per character tab. ReadControls copies its two text boxes back into the matching
    /// character object.
    /// </summary>
    private readonly List<(AiCharacterVisual Person, TextBox Appearance, TextBox Costume)> _people = [];
    private readonly Image _image = new();
    /// <summary>
    /// Non-null only while a generation request runs. It blocks a second Generate and is the target
    /// of the cancel button.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Set on close so that a reply arriving afterwards does not update the status or preview.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The most recent decoded image. It is cleared when a new generation starts, so after a
    /// failure or cancellation nothing can be applied or saved.
    /// </summary>
    private BitmapSource? _preview;

    public Func<bool>? ApplyRequested { get; set; }
    public AiVisualStore Store { get; }
    public AiSceneContext Context { get; }
    /// <summary>
    /// Set only when the user applies the preview.
    /// </summary>
    public BitmapSource? SelectedBitmap { get; private set; }
    /// <summary>
    /// Set only after a successful generation. It includes any reference-sheet note added for
    /// Bailian.
    /// </summary>
    public string GeneratedPrompt { get; private set; } = "";

    public AiVisualDialog(CueCoreRecord cue, IReadOnlyList<CueCoreRecord> ordered, AiVisualStore store, AiSceneContext context,
        AiCueVisual visual, Func<AiCharacterVisual, bool>? canDelete = null)
    {
        _cue = cue; _ordered = ordered; Store = store; Context = context;
        var root = store.Root;
        var scene = store.Scene(context);
        AiDialogUi.Theme(this, "效果图设计", 1040, 740);
        var layout = new DockPanel { Margin = new Thickness(16) };
        var bottom = new StackPanel { }; DockPanel.SetDock(bottom, Dock.Bottom); layout.Children.Add(bottom);
        _status = AiDialogUi.Label("生成的图片仅用于当前 Cue。"); bottom.Children.Add(_status);
        var body = new TabControl { }; layout.Children.Add(body);
        var scenePanel = new StackPanel(); body.Items.Add(new TabItem { Header = "本场", Content = new ScrollViewer { Content = scenePanel } });
        scenePanel.Children.Add(AiDialogUi.Label($"本场级别的服装 / 环境（影响 {context.Cues.Count} 个相关 Cue）"));
        scenePanel.Children.Add(_set); scenePanel.Children.Add(_costumes);
        var sceneReference = AiDialogUi.Label(store.SceneImage(context) is null ? "未设置本场参考图" : "已设置本场参考图"); scenePanel.Children.Add(sceneReference);
        var sceneButtons = new WrapPanel(); scenePanel.Children.Add(sceneButtons);
        // Pick copies the chosen file into the project's image assets and records the returned
        // reference. The scene data is written to disk only when a save button runs store.Save.
        sceneButtons.Children.Add(AiDialogUi.Button("设置本场参考图", (_, _) => Pick(v => { scene.ImageRef = v; sceneReference.Text = "已选本场参考图。"; }), "SecondaryButton"));
        sceneButtons.Children.Add(AiDialogUi.Button("清除本场参考图", (_, _) => { scene.ImageRef = ""; sceneReference.Text = "未设置本场参考图"; }, "SecondaryButton"));
        sceneButtons.Children.Add(AiDialogUi.Button("保存本场参考图", (_, _) => Guard(() =>
        {
            if (_preview is null) throw new IOException("请先生成图片。");
            ReadControls();
            // ReadControls runs first so that pending text edits are saved together with the new
            // scene image reference.
            scene.ImageRef = new CueImageAssetStore(root).AddBitmap(_preview);
            store.Save();
            _status.Text = "已保存本场参考。";
        }), "SecondaryButton"));
        // Each character in the context gets its own tab, which edits that character's object from
        // the store.
        foreach (var name in context.Characters)
        {
            var person = store.Character(context, name); var panel = new StackPanel(); body.Items.Add(new TabItem { Header = name, Content = new ScrollViewer { Content = panel } });
            panel.Children.Add(AiDialogUi.Label("外貌 / 肖像"));
            var appearance = AiDialogUi.Box(person.Appearance, true); panel.Children.Add(appearance);
            panel.Children.Add(AiDialogUi.Label("服装"));
            var costume = AiDialogUi.Box(person.Costume, true); panel.Children.Add(costume);
            _people.Add((person, appearance, costume));
            var reference = AiDialogUi.Label(string.IsNullOrWhiteSpace(person.ImageRef) ? "未设置人物参考图" : "已设置人物参考图"); panel.Children.Add(reference);
            var row = new WrapPanel(); panel.Children.Add(row);
            row.Children.Add(AiDialogUi.Button("设置人物参考图", (_, _) => Pick(v => { person.ImageRef = v; reference.Text = "已选人物参考图，保存资料后保留。"; }), "SecondaryButton"));
            row.Children.Add(AiDialogUi.Button("清除人物参考图", (_, _) => { person.ImageRef = ""; reference.Text = "未设置人物参考图"; }, "SecondaryButton"));
        }
        var control = new StackPanel(); body.Items.Add(new TabItem { Header = "生成", Content = new ScrollViewer { Content = control } });
        control.Children.Add(AiDialogUi.Label("插入形象 / 承接中间 / 本次变化")); control.Children.Add(_changes);
        control.Children.Add(_previous); control.Children.Add(AiDialogUi.Label("承接上一 Cue（参考图优先）"));
        control.Children.Add(_image);
        // The request text and "use previous" flag come from the cue's stored visual. The scene
        // boxes are filled from the scene object.
        _changes.Text = visual.UserRequest; _previous.IsChecked = visual.UsePrevious;
        _set.Text = scene.SetDescription; _costumes.Text = scene.Costumes;

        var actions = new WrapPanel(); bottom.Children.Add(actions);
        actions.Children.Add(AiDialogUi.Button("保存资料", (_, _) => Guard(() =>
        {
            ReadControls();
            store.Save();
            _status.Text = "参考资料已保存到当前项目。";
        }), "SecondaryButton"));
        actions.Children.Add(AiDialogUi.Button("生成预览", async (_, _) => await Generate(), "SecondaryButton"));
        actions.Children.Add(AiDialogUi.Button("取消生成", (_, _) => _request?.Cancel(), "SecondaryButton"));
        actions.Children.Add(AiDialogUi.Button("用于当前 Cue", (_, _) =>
        {
            if (_preview is null) { _status.Text = "请先生成并检查预览。"; return; }
            SelectedBitmap = _preview;
            // Without a callback the dialog ends with DialogResult true. With one, it closes only
            // when the callback reports success, and keeps the preview otherwise.
            if (ApplyRequested is null) { DialogResult = true; }
            else if (ApplyRequested()) Close();
            else _status.Text = "未应用：原Cue已修改、删除或项目已切换，请返回原项目核对。预览仍保留。";
        }, "SecondaryButton"));
        actions.Children.Add(AiDialogUi.Button("AI 设置", (_, _) => new AiSettingsDialog(false) { Owner = this }.ShowDialog(), "SecondaryButton"));
        Content = layout;
        // Closing also cancels any running generation.
        Closed += (_, _) => { _closed = true; _request?.Cancel(); };
    }

    /// <summary>
    /// Copies every character and scene text box into the store's objects. The change request and
    /// the previous-cue box are not copied, because Generate reads them directly.
    /// </summary>
    private void ReadControls()
    {
        foreach (var item in _people) { item.Person.Appearance = item.Appearance.Text; item.Person.Costume = item.Costume.Text; }
        var scene = Store.Scene(Context);
        scene.SetDescription = _set.Text;
        scene.Costumes = _costumes.Text;
    }

    /// <summary>
    /// Any exception from a button action becomes the status text instead of escaping the event
    /// handler.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); } catch (Exception failure) { _status.Text = failure.Message; }
    }

    /// <summary>
    /// Nothing happens unless the user confirms a file. An import error is shown through Guard and
    /// accept is not called.
    /// </summary>
    private void Pick(Action<string> accept)
    {
        Guard(() =>
        {
            var dialog = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.webp" };
            if (dialog.ShowDialog(this) == true) accept(new CueImageAssetStore(Store.Root).AddFile(dialog.FileName));
        });
    }

    private async Threading.Task Generate()
    {
        // Ignored while a request is running. The finally block below clears _request on every
        // exit path.
        if (_request is not null) return;
        try
        {
            ReadControls();
            var config = AiSettingsStore.Load().Image;
            var key = AiSettingsStore.Key(config, true);
            var references = Store.References(Context, _previous.IsChecked == true, _ordered);
            var prompt = Store.Prompt(_cue, Context, _changes.Text);
            // The reference count is captured before sheet packing, so the status can report both
            // the design items and the number of images actually sent.
            int total = references.Length;
            if (AiApiClient.IsBailian(config))
            {
                // For example, a model named "qwen-image-2.1-plus" gets a limit of 8, and any
                // other Bailian model gets 3. With 5 references and a limit of 3, the prompt gains
                // the note that all 5 were kept on sheets.
                int limit = config.Model.StartsWith("qwen-image-2.1", StringComparison.OrdinalIgnoreCase) ? 8 : 3;
                references = AiReferenceSheets.Prepare(Store.Root, references, limit);
                if (total > limit) prompt += $"\n参考图已排成参考板，保留全部 {total} 张设计资料；参考板中的不同人物不能混合为同一人物。";
            }
            // Created only after the settings, references and prompt are ready. An error before
            // this point leaves _request null and still reaches the catch.
            _request = new CancellationTokenSource();
            AiBackgroundWindows.Update(this, "正在生成图片", true);
            _preview = null; _image.Source = null;
            _status.Text = $"正在生成，使用 {total} 张设计资料，发送 {references.Length} 张参考图／参考板；请等待，可取消。";
            using var client = new AiApiClient();
            var bytes = await client.GenerateAsync(config, key, prompt, references, _request.Token);
            // When the window closed during the await, the decoded result is discarded.
            if (_closed) return;
            using var input = new MemoryStream(bytes);
            // OnLoad reads the pixels before the stream is disposed. Freeze then makes the bitmap
            // read-only so it can be handed out through SelectedBitmap.
            var image = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
            image.Freeze();
            _preview = image;
            _image.Source = image;
            GeneratedPrompt = prompt;
            _status.Text = "预览已生成；检查后点击用于当前 Cue。尚未替换原图。";
        }
        catch (OperationCanceledException) { if (!_closed) _status.Text = "已取消等待；服务端可能已开始生成并计费。"; }
        catch (Exception failure) { if (!_closed) _status.Text = "生成失败：" + failure.Message; }
        finally { _request?.Dispose(); _request = null; AiBackgroundWindows.Update(this, _preview is null ? _status.Text : "图片完成，等待查看并采用", false); }
    }
}
