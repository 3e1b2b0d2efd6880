/*
 * Production builds a project in a temporary folder with three design cues in the cue core and a
 * workflow store synchronized to them. The tests use it to check which change applies to a later
 * cue, that Update refuses documents that break the rules without writing them, how generated
 * pictures are labelled, that each folder has one store, and how ProductionAnalysisService parses,
 * adopts and signs AI answers.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

/// <summary>A project with a cue core and its production workflow store (ProductionWorkflowStore.Synchronize takes the cues in).</summary>
internal sealed class Production : IDisposable
{
    public TempFolder Temp { get; } = new();
    public CueCoreService Core { get; }
    public ProductionWorkflowStore Store { get; }
    public Production(params (string Number, string Name, string Scene, string Environment, string Text)[] cues)
    {
        // A fresh Guid per Production, so no two instances share a project id.
        Core = new CueCoreService(CueCoreStore.Open(Temp.Root, Guid.NewGuid()));
        foreach (var cue in cues)
        {
            var id = Core.CreateDesignCue(cue.Number, cue.Name).Wbid;
            // Puts the scene, place, name and text into the cue's production event, the cue text
            // the analysis reads.
            Core.UpdateProductionEvent(id, "第一幕", cue.Scene, "", cue.Environment, cue.Name, "", "", cue.Text);
        }
        Store = ProductionWorkflowStore.Open(Temp.Root);
        Store.Synchronize(Core, []);
    }
    /// <summary>
    /// Cue ids in the store's cue order, read fresh from a snapshot.
    /// </summary>
    public string[] Ids => Store.Snapshot().CueOrder.ToArray();
    public string Character(string name, string appearance = "")
    {
        var person = new ProductionCharacter { Name = name, Appearance = appearance };
        // Added through Update, so the store's checks apply; the id comes from the new character.
        Store.Update(doc => doc.Characters.Add(person));
        return person.Id;
    }
    public void Dispose() => Temp.Dispose();
}

public class ProductionWorkflowTests
{
    private static Production Show() => new(("1", "开场", "序幕", "夜晚街道", "小明走上街头"), ("2", "相遇", "序幕", "夜晚街道", "小明遇见小红"),
        ("3", "转场", "第一场", "清晨公园", "小红独自晨练"));

    [Fact]
    public void EffectiveChangeCarriesOverLaterCuesAndSkipsDeletedOnes()
    {
        using var show = Show();
        var (a, b, c) = (show.Ids[0], show.Ids[1], show.Ids[2]);
        // Cue a gets a Scenery change; the three ids are the cues in order.
        var first = show.Store.AddChange(a, DesignDiscipline.Scenery);

        // Adding again for the same cue and discipline returns the existing change instead of a
        // second one.
        Assert.Equal(first.Id, show.Store.AddChange(a, DesignDiscipline.Scenery).Id);
        // Cue c has no change of its own, so the nearest earlier change, the one on a, applies.
        Assert.Equal(first.Id, show.Store.Effective(c, DesignDiscipline.Scenery, show.Core)?.Id);
        Assert.Null(show.Store.Effective(c, DesignDiscipline.Costume, show.Core));
        var second = show.Store.AddChange(b, DesignDiscipline.Scenery);
        // Once b has a change, it is nearer to c than a's.
        Assert.Equal(second.Id, show.Store.Effective(c, DesignDiscipline.Scenery, show.Core)?.Id);

        show.Core.MarkDeleted(b);
        // A deleted cue's change is skipped, so c falls back to a's.
        Assert.Equal(first.Id, show.Store.Effective(c, DesignDiscipline.Scenery, show.Core)?.Id);
        Assert.Null(show.Store.Effective(b, DesignDiscipline.Scenery, show.Core));
    }

    [Fact]
    public void UpdatesThatBreakTheDocumentAreRefusedAndNotWritten()
    {
        using var show = Show();
        var a = show.Ids[0];
        show.Store.AddChange(a, DesignDiscipline.Costume);
        var saved = File.ReadAllText(show.Store.FilePath);

        // Each update below breaks one rule: an unknown cue, a second change for a cue and
        // discipline, an unknown character, a cue listed twice in the order, and an adopted image
        // that does not exist.
        Assert.Throws<IOException>(() => show.Store.Update(doc => doc.Changes.Add(new() { CueId = "UNKNOWN", Discipline = DesignDiscipline.Scenery })));
        Assert.Throws<IOException>(() => show.Store.Update(doc => doc.Changes.Add(new() { CueId = a, Discipline = DesignDiscipline.Costume })));
        Assert.Throws<IOException>(() => show.Store.Update(doc => doc.Changes[0].CharacterIds.Add("nobody")));
        Assert.Throws<IOException>(() => show.Store.Update(doc => doc.CueOrder.Add(a)));
        Assert.Throws<IOException>(() => show.Store.Update(doc => doc.Changes[0].AdoptedImageId = "gone"));

        // The file and the snapshot are as before, so a refused update is neither written nor kept
        // in memory.
        Assert.Equal(saved, File.ReadAllText(show.Store.FilePath));
        Assert.Single(show.Store.Snapshot().Changes);
    }

    [Fact]
    public void GeneratedImageIsAddedAsAVersionAndMarkedWhenTheDesignChangedMeanwhile()
    {
        using var show = Show();
        var change = show.Store.AddChange(show.Ids[0], DesignDiscipline.Scenery);

        show.Store.SaveGenerated(change.Id, change.Revision, "Scripts/CueImages/Library/a.jpg");
        // Raises the revision of the stored change; change.Revision still returns the value from
        // AddChange.
        show.Store.Update(doc => doc.Changes[0].Revision++);
        show.Store.SaveGenerated(change.Id, change.Revision, "Scripts/CueImages/Library/b.jpg");
        show.Store.SaveGenerated(change.Id, change.Revision + 1, "Scripts/CueImages/Library/c.jpg", stale: true);

        var row = show.Store.Snapshot().Changes.Single();
        // Only a.jpg, saved at the matching revision, is a plain AI picture; b.jpg is labelled as
        // changed meanwhile, like c.jpg, which passes stale: true.
        Assert.Equal(["AI生成", "生成期间设计已变化 · 待确认", "生成期间设计已变化 · 待确认"], row.Images.Select(x => x.Label));
        // Saving generated pictures never adopts one.
        Assert.Equal("", row.AdoptedImageId);
        show.Store.Update(doc => doc.Changes.Clear());
        // Once the change is gone, its id cannot take pictures.
        Assert.Throws<IOException>(() => show.Store.SaveGenerated(change.Id, 1, "Scripts/CueImages/Library/d.jpg"));
    }

    [Fact]
    public void OneStorePerProjectFolderHowEverItIsWritten()
    {
        using var show = Show();
        // A trailing separator and a detour through "Scripts/.." both give the very same store
        // object.
        var other = ProductionWorkflowStore.Open(show.Temp.Root + Path.DirectorySeparatorChar);
        Assert.Same(show.Store, other);
        Assert.Same(show.Store, ProductionWorkflowStore.Open(Path.Combine(show.Temp.Root, "Scripts", "..")));
    }

    [Fact]
    public void ParseMapsNamesToCharactersAndRefusesWhatIsOutsideTheRange()
    {
        using var show = Show();
        var (a, b, c) = (show.Ids[0], show.Ids[1], show.Ids[2]);
        var ming = show.Character("小明");
        // Two characters share the same name, so that name cannot be mapped to one of them.
        show.Character("小红"); show.Character("小红");
        // Builds one change for the given cue with the given names inside Characters.
        string Answer(string cue, string people) => $$"""{"Changes":[{"CueId":"{{cue}}","Name":"出场","Description":"便装","Characters":[{{people}}]}]}""";

        // The JSON may sit in a fenced code block, and the trailing space after the name is
        // ignored.
        var draft = ProductionAnalysisService.Parse("```json\n" + Answer(b, "\"小明 \"") + "\n```", show.Store, DesignDiscipline.Costume, [a, b]);
        var change = Assert.Single(draft.Changes);
        Assert.Equal((b, DesignDiscipline.Costume, "出场", ming), (change.CueId, change.Discipline, change.Name, Assert.Single(change.CharacterIds)));

        // The shared name is refused, and the message names it.
        Assert.Contains("小红", Assert.Throws<IOException>(() => ProductionAnalysisService.Parse(Answer(a, "\"小红\""), show.Store, DesignDiscipline.Costume, [a])).Message);
        // A name with no character is refused the same way.
        Assert.Contains("路人", Assert.Throws<IOException>(() => ProductionAnalysisService.Parse(Answer(a, "\"路人\""), show.Store, DesignDiscipline.Costume, [a])).Message);
        // Cue c lies outside the cues asked about.
        Assert.Throws<IOException>(() => ProductionAnalysisService.Parse(Answer(c, ""), show.Store, DesignDiscipline.Costume, [a, b]));
        // Two changes for the same cue are refused.
        Assert.Throws<IOException>(() => ProductionAnalysisService.Parse($$"""{"Changes":[{"CueId":"{{a}}","Name":"x"},{"CueId":"{{a}}","Name":"y"}]}""", show.Store, DesignDiscipline.Costume, [a]));
        // Text with no JSON is refused.
        Assert.Throws<IOException>(() => ProductionAnalysisService.Parse("对不起，我无法完成。", show.Store, DesignDiscipline.Costume, [a]));
    }

    [Fact]
    public void AdoptKeepsImagesOfExistingChangesAndAddsTheNewOnes()
    {
        using var show = Show();
        var (a, b) = (show.Ids[0], show.Ids[1]);
        var existing = show.Store.AddChange(a, DesignDiscipline.Scenery);
        show.Store.SaveGenerated(existing.Id, existing.Revision, "Scripts/CueImages/Library/a.jpg");
        show.Store.Update(doc => doc.Changes[0].AdoptedImageId = doc.Changes[0].Images[0].Id);
        var draft = ProductionAnalysisService.Parse($$"""{"Changes":[{"CueId":"{{a}}","Name":"街道","Space":"街角","Description":"路灯"},{"CueId":"{{b}}","Name":"公园","Description":"长椅"}]}""",
            show.Store, DesignDiscipline.Scenery, [a, b]);

        // Without overwrite, a's existing change keeps its empty name and only b's new change is
        // added.
        ProductionAnalysisService.Adopt(show.Store, draft, false);
        Assert.Equal(["", "公园"], show.Store.Snapshot().Changes.Select(x => x.Name));
        ProductionAnalysisService.Adopt(show.Store, draft, true);

        var rows = show.Store.Snapshot().Changes;
        Assert.Equal(2, rows.Count);
        var kept = rows.Single(x => x.CueId == a);
        // With overwrite, a's change keeps its id and adopted picture, takes the new texts and
        // goes up one revision.
        Assert.Equal((existing.Id, "街道", "街角", "路灯", existing.Revision + 1, "Scripts/CueImages/Library/a.jpg"),
            (kept.Id, kept.Name, kept.Space, kept.Description, kept.Revision, kept.AdoptedImageRef));
        Assert.Equal("长椅", rows.Single(x => x.CueId == b).Description);
    }

    [Fact]
    public void SignatureFollowsTheCuesAndTheDesign()
    {
        using var show = Show();
        var ids = show.Ids[..2];
        var before = ProductionAnalysisService.Signature(show.Store, show.Core, DesignDiscipline.Lighting, ids);
        // The same input gives the same signature twice.
        Assert.Equal(before, ProductionAnalysisService.Signature(show.Store, show.Core, DesignDiscipline.Lighting, ids));

        // Renaming a cue locally changes the signature.
        show.Core.UpdateLocalName(ids[1], "重逢");
        var renamed = ProductionAnalysisService.Signature(show.Store, show.Core, DesignDiscipline.Lighting, ids);
        Assert.NotEqual(before, renamed);
        show.Store.Update(doc => doc.Changes.Add(new() { CueId = ids[0], Discipline = DesignDiscipline.Scenery, Name = "街道" }));
        // A new change in another discipline changes the Lighting signature too.
        Assert.NotEqual(renamed, ProductionAnalysisService.Signature(show.Store, show.Core, DesignDiscipline.Lighting, ids));
    }
}
