/*
 * Tests the show control layout models: the JSON round trip of a ShowControlDocument, text parsing
 * of waits and durations, and the link between a button's command text and its action rows. A
 * button's StartCommandsText and StopCommandsText are views of its StartActions and StopActions:
 * each text line is one row with an optional "Ns | " wait prefix. Row edits, insertions and
 * removals raise PropertyChanged on the owning button, and only while the row is still in its
 * collection. Clone gives an independent copy ready to place.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using MA2Workbench.Models;

namespace ShowNexa.Tests;

public class ShowControlTests
{
    [Fact]
    public void PageRoundTripsThroughTheLayoutFile()
    {
        var button = new ShowControlButtonModel { Name = "序幕", X = 40, Y = 60, Width = 200, RequireConfirmation = true, UseStopCommand = false, StartDurationSeconds = 12.5, State = ShowControlButtonState.Played, IsSelected = true };
        // Each line is one action row; a "2.5s | " prefix sets that row's wait before the command.
        button.StartCommandsText = "Go Sequence 1\n2.5s | Go Sequence 2";
        var page = new ShowControlPageData { Buttons = [button] };
        var document = new ShowControlDocument { ActivePageId = page.Id, GridSize = 40, ShowGrid = false, Pages = [page] };

        // As ShowControlViewModel.SaveNow writes it and Load reads it.
        var json = JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
        var loaded = JsonSerializer.Deserialize<ShowControlDocument>(json)!;

        // Selection and the command text are not saved; the commands are saved through the action
        // rows.
        Assert.DoesNotContain("IsSelected", json);
        Assert.DoesNotContain("CommandsText", json);
        Assert.Equal((page.Id, 40d, false), (loaded.ActivePageId, loaded.GridSize, loaded.ShowGrid));
        var back = Assert.Single(Assert.Single(loaded.Pages).Buttons);
        Assert.Equal((button.Id, "序幕", 40d, 60d, 200d, true, false, 12.5, ShowControlButtonState.Played, false),
            (back.Id, back.Name, back.X, back.Y, back.Width, back.RequireConfirmation, back.UseStopCommand, back.StartDurationSeconds, back.State, back.IsSelected));
        Assert.Equal(button.StartCommandsText, back.StartCommandsText);
        // Reloaded rows are numbered from 1, and the second row carries the default device and
        // protocol.
        Assert.Equal([1, 2], back.StartActions.Select(a => a.Number));
        Assert.Equal(("当前 MA2", "MA2"), (back.StartActions[1].Device, back.StartActions[1].Protocol));
    }

    [Fact]
    public void WaitTextReadsSecondsOrFollowAndKeepsTheValueOnBadInput()
    {
        var action = new ShowControlAction();
        // A new action has zero delay, which shows as "Follow".
        Assert.Equal("Follow", action.WaitText);
        action.WaitText = "2.5s";
        // "2.5s" parses to 2.5 and is shown back without the suffix.
        Assert.Equal((2.5, "2.5"), (action.DelaySeconds, action.WaitText));
        // Text that will not parse, and negative values, leave the delay as it was; 5000 is
        // clamped to 3600; "follow" in any case resets the delay to 0.
        action.WaitText = "soon";
        Assert.Equal(2.5, action.DelaySeconds);
        action.WaitText = "-1";
        Assert.Equal(2.5, action.DelaySeconds);
        action.WaitText = "5000";
        Assert.Equal(3600, action.DelaySeconds);
        action.WaitText = "follow";
        Assert.Equal((0d, "Follow"), (action.DelaySeconds, action.WaitText));
    }

    [Fact]
    public void DurationTextReadsSecondsOrClockTime()
    {
        var button = new ShowControlButtonModel { StartDurationText = "01:02:03.5" };
        // 1 h, 2 min and 3.5 s give 3600 + 120 + 3.5 = 3723.5, shown with three-digit
        // milliseconds.
        Assert.Equal(3723.5, button.StartDurationSeconds);
        Assert.Equal("01:02:03.500", button.StartDurationText);
        Assert.Equal(("01", "02", "03", "500"), (button.StartHoursText, button.StartMinutesText, button.StartSecondsText, button.StartMillisecondsText));

        // A bare number is seconds and a comma works as the decimal mark: 90,25 gives 90.25 s,
        // shown as 00:01:30.250.
        button.StartDurationText = "90,25";
        Assert.Equal("00:01:30.250", button.StartDurationText);
        button.StartDurationText = "0:60:00";   // minutes over 59: refused, the value stays
        button.StartDurationText = "abc";
        Assert.Equal(90.25, button.StartDurationSeconds);

        // With four colon parts, the last one is the fraction of the seconds: 5 and 05 give 5.05.
        button.StopDurationText = "0:0:5:05";
        Assert.Equal(5.05, button.StopDurationSeconds);
    }

    [Fact]
    public void DurationPartsChangeOnlyTheirPartWithinItsRange()
    {
        var button = new ShowControlButtonModel { StartDurationSeconds = 3723.5 };
        // Minutes of 75 are clamped to 59, giving 01:59:03.500; the other parts stay unchanged.
        button.StartMinutesText = "75";
        Assert.Equal("01:59:03.500", button.StartDurationText);
        // "7" means 7 ms (.007), not .7 s.
        button.StartMillisecondsText = "7";
        Assert.Equal("01:59:03.007", button.StartDurationText);
        button.StartHoursText = "x";
        Assert.Equal("01:59:03.007", button.StartDurationText);
        // With hours at 0, the total is 59 × 60 + 3.007 = 3543.007, compared to three decimals.
        button.StartHoursText = "0";
        Assert.Equal(3543.007, button.StartDurationSeconds, 3);
    }

    [Fact]
    public void CommandTextCarriesEachRowsWaitAsPrefix()
    {
        // CRLF and blank lines are dropped, spaces and an upper-case "S" are allowed in the wait,
        // and only the first "|" splits off the wait, so later "|" stay in the command.
        var button = new ShowControlButtonModel { StopCommandsText = "Off Sequence 1\r\n\r\n 3 S|Go Macro 2 \n1.25s | Go Executor 3 | Cue 4\n" };
        Assert.Equal([("Off Sequence 1", 0d), ("Go Macro 2", 3d), ("Go Executor 3 | Cue 4", 1.25)],
            button.StopActions.Select(a => (a.Command, a.DelaySeconds)));
        // The text is rebuilt with Environment.NewLine, in "Ns | " form, and a zero wait gets no
        // prefix.
        Assert.Equal(string.Join(Environment.NewLine, "Off Sequence 1", "3s | Go Macro 2", "1.25s | Go Executor 3 | Cue 4"), button.StopCommandsText);

        button.StopCommandsText = "9999s | Go";
        // A 9999 s wait is clamped to 3600.
        Assert.Equal(3600, Assert.Single(button.StopActions).DelaySeconds);

        button.StopActions[0].Device = "投影";                 // an edited text keeps each row's target
        button.StopActions[0].Protocol = "OSC";
        button.StopCommandsText = "Off Sequence 2\nGo Macro 3";
        // Rows keep their device and protocol by position; the new second row gets the defaults.
        Assert.Equal([("投影", "OSC"), ("当前 MA2", "MA2")], button.StopActions.Select(a => (a.Device, a.Protocol)));
    }

    [Fact]
    public void RowsAreNumberedInOrderAndTheirEditsReachTheButton()
    {
        var button = new ShowControlButtonModel { StartActions = new ObservableCollection<ShowControlAction> { new("当前 MA2", "MA2", "A"), new("当前 MA2", "MA2", "B") } };
        var changed = new List<string?>();
        button.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        var inserted = new ShowControlAction("当前 MA2", "MA2", "C");
        button.StartActions.Insert(0, inserted);
        // An insertion renumbers all rows from 1 in list order.
        Assert.Equal([(1, "C"), (2, "A"), (3, "B")], button.StartActions.Select(a => (a.Number, a.Command)));
        var removed = button.StartActions[1];
        button.StartActions.Remove(removed);
        Assert.Equal([1, 2], button.StartActions.Select(a => a.Number));
        // Changes to the collection raise a change of StartCommandsText on the button.
        Assert.Contains(nameof(button.StartCommandsText), changed);

        changed.Clear();
        inserted.Command = "Go Sequence 9";          // an edited row saves the layout (the view model listens to the button)
        // A row edit raises StartActions first, then StartCommandsText.
        Assert.Equal([nameof(button.StartActions), nameof(button.StartCommandsText)], changed);
        changed.Clear();
        // A removed row is detached, so its later edits raise nothing; the same holds for rows of
        // a replaced collection.
        removed.Command = "gone";
        Assert.Empty(changed);
        var replaced = button.StartActions[0];
        button.StartActions = [];
        changed.Clear();
        replaced.Command = "gone";
        Assert.Empty(changed);
    }

    [Fact]
    public void DuplicateIsOffsetReadyAndOwnsItsRows()
    {
        var button = new ShowControlButtonModel { Name = "灯光", X = 100, Y = 40, State = ShowControlButtonState.Played, StartCommandsText = "2s | Go Sequence 1\nGo Sequence 2" };
        // The copy gets a new Id, is placed 20 further in X and Y, is reset to Ready, and has its
        // own copies of the rows.
        var copy = button.Clone();
        Assert.NotEqual(button.Id, copy.Id);
        Assert.Equal(("灯光", 120d, 60d, ShowControlButtonState.Ready), (copy.Name, copy.X, copy.Y, copy.State));
        Assert.Equal(button.StartCommandsText, copy.StartCommandsText);
        copy.StartActions[0].Command = "Off Sequence 1";
        Assert.Equal("Go Sequence 1", button.StartActions[0].Command);
    }
}
