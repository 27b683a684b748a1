/*
 * These tests drive MachineClientController in-process. The first starts the realistic mock on an
 * empty temporary data folder. It checks that sample.csv lands there, that a position read is a
 * double in range, and that subscribed speeds arrive as ints with at least four distinct values.
 * The second adds two subscriptions from inside a notification handler and expects each of them to
 * keep receiving updates. In both tests the handler and the polled condition lock the same list,
 * so adding and counting never overlap.
 */
using System.Globalization;
using MachineDataServiceTypes.Messages.Request;
using MachineDataServiceTypes.Messages.Result;
using MachineDataServiceTypes.Payloads.Input;
using valdano.clients;
using valdano.Configurations.optionClasses.machineConnection;
using Xunit;

namespace valdano.Tests;

public class MachineClientTests
{
    /// <summary>
    /// The identifier is echoed in each result's Identifier, so tests tell subscriptions apart by
    /// it rather than by source.
    /// </summary>
    private static DataRequest Subscribe(string source, string identifier) =>
        new(new Payload { ReadType = ReadType.Subscribe, Source = source }, identifier);

    [Fact]
    public async Task First_start_with_an_empty_data_folder_copies_and_replays_the_shipped_dataset()
    {
        var options = new MachineOptions();
        var realisticMockOptions = options.ClientSpecificOptions.RealisticMockOptions;
        // A new temporary folder is empty, which is the first-start case the test name describes.
        realisticMockOptions.MockDataFolder = Helpers.TempDirectory();
        realisticMockOptions.RecordInterval = 100;
        using var controller = new MachineClientController(options);
        var speeds = new List<object>();
        // Only the first value of each notification is kept, since the subscription covers a
        // single source.
        controller.NewMachineDataNotification += (_, result) => { lock (speeds) speeds.Add(result.Values[0].Value); };

        // The dataset is read under a culture with a decimal comma; its numbers have a point.
        var culture = CultureInfo.CurrentCulture;
        // Only StartAsync runs under de-DE. The finally restores the previous culture even if
        // start throws, so later code and other tests keep their own culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            await controller.StartAsync();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        controller.Subscribe(Subscribe("nck/spindle/speed", "replay"));

        Assert.True(File.Exists(Path.Combine(realisticMockOptions.MockDataFolder, "sample.csv")));
        var position = controller.ReadItems(new DataRequest(new Payload { ReadType = ReadType.Last_Value, Source = "nck/axis/x/position" }, "x"));
        // Under de-DE the point is a group separator, so a culture-dependent parse would turn 10.5
        // into 105 and fail this range check.
        Assert.InRange((double)position!.Values[0].Value, 10.5, 21.75);
        await Helpers.Eventually(() => { lock (speeds) return speeds.Distinct().Count() >= 4; });
        // Speeds must stay ints rather than being widened to double when the dataset is replayed.
        Assert.All(speeds, speed => Assert.IsType<int>(speed));
    }

    [Fact]
    public async Task Subscribing_while_values_are_published_keeps_every_cyclic_update_running()
    {
        using var controller = new MachineClientController(new MachineOptions { ClientType = "Mock" });
        var results = new List<DataResult>();
        // The flag makes the extra subscriptions happen once, on the first "first" result, instead
        // of on every update.
        var subscribedMore = false;
        controller.NewMachineDataNotification += (_, result) =>
        {
            lock (results) results.Add(result);
            // Results for "second" and "third" also reach this handler; the identifier check keeps
            // them from triggering more subscriptions.
            if (result.Identifier != "first" || subscribedMore) return;
            subscribedMore = true;
            // Runs while the controller loops over the identifiers of "a" and the mock client over
            // its items.
            controller.Subscribe(Subscribe("a", "second"));
            controller.Subscribe(Subscribe("b", "third"));
        };

        await controller.StartAsync();
        controller.Subscribe(Subscribe("a", "first"));

        await Helpers.Eventually(() =>
        {
            // At least three results for each late identifier show that the cyclic updates added
            // mid-publish keep running.
            lock (results) return results.Count(r => r.Identifier == "second") >= 3 && results.Count(r => r.Identifier == "third") >= 3;
        });
    }
}
