/*
 * Saves and loads the user's saved network devices as a JSON list in a file directly under the
 * project root.
 */
using System.Text.Json;
using MA2Workbench.Models;
namespace MA2Workbench.Services;
public static class ProjectNetworkDeviceStore
{
    public const string FileName="network-devices.json";
    private static readonly JsonSerializerOptions Options=new(){WriteIndented=true};
    public static IReadOnlyList<SavedNetworkDevice> Load(string projectRoot)
    {
        // A missing, unreadable or malformed file gives an empty list rather than an exception.
        try{var path=Path.Combine(Path.GetFullPath(projectRoot),FileName);if(!File.Exists(path))return Array.Empty<SavedNetworkDevice>();return JsonSerializer.Deserialize<List<SavedNetworkDevice>>(File.ReadAllText(path),Options)??new();}
        catch{return Array.Empty<SavedNetworkDevice>();}
    }
    public static void Save(string projectRoot,IEnumerable<NetworkDeviceItem> devices)
    {
        var root=Path.GetFullPath(projectRoot);Directory.CreateDirectory(root);
        // Only address, MAC, trimmed alias and watch flag are kept. The list is written to a
        // temporary file and then moved over the target.
        var saved=devices.Select(item=>new SavedNetworkDevice{Address=item.Address,MacAddress=item.MacAddress,Alias=item.Alias.Trim(),IsWatched=item.IsWatched}).ToList();
        var path=Path.Combine(root,FileName);var tmp=path+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(saved,Options));File.Move(tmp,path,true);
    }
}
