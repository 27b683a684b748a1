/*
 * Settings for a Sinumerik SDK connection: device types, reconnect and sampling intervals in the
 * units their names give, whether to subscribe to NCU messages, and nested SSH options. Both
 * ToString overrides build multi-line text for logging.
 */
namespace valdano.Configurations.optionClasses.machineConnection;

public class SinumerikSdkOptions
{
    public string SinumerikDeviceType { get; set; } = "SolutionLine";
    public string SimaticDeviceType { get; set; } = "S7300";
    public int ReconnectIntervalInS { get; set; } = 60;
    public int SubscribeSamplingRateInMs { get; set; } = 500;
    public bool SubscribeNCUmessages { get; set; } = true;
    public SshConnectionOptions SshConnection = new();

    /// <summary>
    /// Only the device types and the SSH part are printed; the interval and subscribe settings do
    /// not appear.
    /// </summary>
    public override string ToString()
    {
        return
            $"SinumerikSdkOptions:\nSinumerikDeviceType: {SinumerikDeviceType}\nSimaticDeviceType: {SimaticDeviceType}\n{SshConnection}";
    }

    public class SshConnectionOptions
    {
        public string Username { get; set; } = "manufact";
        public string Password { get; set; } = "<password>";

        /// <summary>
        /// Names of the GUD files to read, three by default.
        /// </summary>
        public List<string> GudFilesToRead { get; set; } = new()
        {
            "_N_MGUD_DEF",
            "_N_GUD4_DEF",
            "_N_GUD5_DEF",
        };

        public override string ToString()
        {
            // Masks the password so these options can be logged.
            return $"SshConnectionoptions: \nUsername: {Username}\nPassword:***\nGudFilesToRead{string.Join(", ", GudFilesToRead)}";
        }
    }
}
