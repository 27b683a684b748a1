namespace valdano.Configurations.optionClasses.machineConnection;

public class RealisticMockOptions
{
    /// <summary>
    /// Record interval for the replayed mock data, in milliseconds. The default
    /// is 1000.
    /// </summary>
    public int RecordInterval { get; set; } = 1000;
    public string DmcAddress { get; set; } = "machine/dmc";
    public string ToolIdAddress { get; set; } = "machine/tool";

    /// <summary>
    /// The environment variable overrides the relative default folder, which resolves against the
    /// working directory.
    /// </summary>
    public string MockDataFolder { get; set; } =
        Environment.GetEnvironmentVariable("MOCKDATA_DIRECTORY") ?? "./data/mockdata";

    /// <summary>
    /// Must match the delimiter used in the mock data CSV files.
    /// </summary>
    public string CsvDelimiter { get; set; } = ";";
}
