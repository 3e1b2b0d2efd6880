namespace MA2Workbench.Services;

/// <summary>The program's CueImageAssetStore draws with WPF. AiVisualStore, compiled here for AiDesignService, uses only
/// its FullPath: an image reference taken below the project folder.</summary>
public sealed class CueImageAssetStore(string projectRoot)
{
    /// <summary>
    /// A rooted imageRef replaces projectRoot in Path.Combine, and GetFullPath then resolves any
    /// ".." segments.
    /// </summary>
    public string FullPath(string imageRef) => Path.GetFullPath(Path.Combine(projectRoot, imageRef));
}
