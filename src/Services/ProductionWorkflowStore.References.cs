using System.Windows.Media.Imaging;
using MA2Workbench.Models;
namespace MA2Workbench.Services;
/// <summary>参考图需要 WPF 解码校验，单独成文件，其余规则可脱离 WPF 测试。</summary>
public sealed partial class ProductionWorkflowStore
{
    public string[] References(string cueId,DesignDiscipline discipline,CueCoreService core)
    {
        var doc=Snapshot();var own=Effective(cueId,discipline,core);var costume=Effective(cueId,DesignDiscipline.Costume,core);var scenery=Effective(cueId,DesignDiscipline.Scenery,core);var refs=new List<string>();
        // Costume uses its own change's characters, while lighting uses the effective costume
        // change's characters. Single throws if a listed id has no character.
        if(discipline != DesignDiscipline.Scenery)foreach(var id in (discipline==DesignDiscipline.Costume?own:costume)?.CharacterIds??[])
        {var c=doc.Characters.Single(x=>x.Id==id);if(c.PortraitRef.Length==0)throw new IOException("需要人物三视图："+c.Name);refs.Add(c.PortraitRef);}
        if(discipline != DesignDiscipline.Scenery && scenery?.AdoptedImageRef is {Length:>0} scenePath)refs.Add(scenePath);
        if(discipline==DesignDiscipline.Lighting&&costume?.AdoptedImageRef is {Length:>0} costumePath)refs.Add(costumePath);
        if(own!=null){refs.AddRange(own.ReferenceRefs);if(own.AdoptedImageRef.Length>0)refs.Add(own.AdoptedImageRef);}
        // Duplicate references are removed before path resolution. Every file must exist before
        // any of them is decoded.
        var paths=refs.Distinct().Select(new CueImageAssetStore(Root).FullPath).ToArray();if(paths.Any(x=>!File.Exists(x)))throw new IOException("参考图文件不存在，请补齐后重试。");
        // Each file is fully decoded. Any failure is reported with the file name, wrapping the
        // cause.
        foreach(var path in paths){try{using var stream=File.OpenRead(path);var decoder=BitmapDecoder.Create(stream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);if(decoder.Frames.Count==0)throw new IOException();}catch(Exception ex){throw new IOException("参考图无法读取，请替换后重试："+Path.GetFileName(path),ex);}}
        return paths;
    }
}
