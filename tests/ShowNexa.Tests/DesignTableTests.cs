/*
 * Checks AiDesignService.Merge and ReplaceImage on AiSetPlan rows, with scenes built from the cues
 * in AiDesignRuleTests. Merge unions scene keys, joins the differing texts and moves the other
 * rows' pictures into the target's history. ReplaceImage keeps each earlier picture only once.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

/// <summary>The rules behind the workbench's table buttons: 合并Cue and the image history that 恢复图片 offers.</summary>
public class DesignTableTests
{
    /// <summary>
    /// Merge needs the scenes to know which cues a whole-scene row stands for.
    /// </summary>
    private static readonly AiDesignScene[] Scenes = AiDesignService.Scenes(AiDesignRuleTests.Cues());

    [Fact]
    public void MergeJoinsScopesTextsAndImages()
    {
        var target = new AiSetPlan { SceneKeys = ["c1"], ApplicableScenes = "第一幕／客厅", ChangePoint = "开场", Onstage = "沙发", Description = "暗", ImageRef = "a.png" };
        var item = new AiSetPlan { SceneKeys = ["c4"], CueKeys = ["c4"], ApplicableScenes = "第二幕／客厅", ChangePoint = "尾声", Onstage = "沙发", Description = "暗", ImageRef = "b.png", ImageHistory = ["old.png"] };
        // The target also appears in the merged list; the results show it is not joined to itself.
        AiDesignService.Merge(target, [target, item], Scenes);
        Assert.Equal(["c1", "c4"], target.SceneKeys);
        Assert.Equal(["c1", "c2", "c4"], target.CueKeys); // the whole-scene row keeps all its events beside the other's
        // Differing scope texts are joined with "、" and change points with "；"; the equal Onstage
        // and Description values are kept once.
        Assert.Equal(("第一幕／客厅、第二幕／客厅", "开场；尾声", "沙发", "暗"), (target.ApplicableScenes, target.ChangePoint, target.Onstage, target.Description));
        Assert.Equal("a.png", target.ImageRef);
        // The target keeps its own picture; the other row's history comes first, then its current
        // picture.
        Assert.Equal(["old.png", "b.png"], target.ImageHistory);

        var whole = new AiSetPlan { SceneKeys = ["c1"] };
        AiDesignService.Merge(whole, [new AiSetPlan { SceneKeys = ["c3"], ImageRef = "c.png" }], Scenes);
        Assert.Equal(["c1", "c3"], whole.SceneKeys);
        // Two whole-scene rows stay whole, with no cue keys, and since the target had no picture
        // it takes the other row's.
        Assert.Equal((0, "c.png"), (whole.CueKeys.Count, whole.ImageRef));
    }

    [Fact]
    public void ReplacingAnImageKeepsTheOldOneOnceInTheHistory()
    {
        var row = new AiSetPlan();
        AiDesignService.ReplaceImage(row, "a.png");
        AiDesignService.ReplaceImage(row, "b.png");
        AiDesignService.ReplaceImage(row, "a.png");
        // Trace: a.png is set with nothing before it; b.png moves a into the history; a.png again
        // moves b in; the repeated a.png changes nothing.
        AiDesignService.ReplaceImage(row, "a.png");
        Assert.Equal("a.png", row.ImageRef);
        Assert.Equal(["a.png", "b.png"], row.ImageHistory);
    }
}
