using System.Security.Cryptography;

namespace MA2Workbench.Services;

/// <summary>The program stores generated pictures through the WPF CueImageAssetStore (ProductionTaskQueue.Images.cs); here they are
/// written as they come, under the project's image library.</summary>
public static partial class ProductionTaskQueue
{
    private static partial Task<string> SaveImage(string root, byte[] image)
    {
        // The file is named by the SHA-256 of its bytes, so the same picture always maps to one
        // file, and writing it again changes nothing.
        var imageRef = "Scripts/CueImages/Library/" + Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant() + ".png";
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.Combine(root, "Scripts", "CueImages", "Library"));
        File.WriteAllBytes(Path.Combine(root, imageRef), image);
        return Task.FromResult(imageRef);
    }
}
