/*
 * Lists the OPC UA event nodes to watch, each with its filter ids and the event type ids to
 * ignore. The default list holds one entry whose values equal the inner class defaults.
 */
namespace valdano.Configurations.optionClasses.machineConnection;

public class OpcUaOptions
{
    public IList<FilteredEventNodeId> EventNodeIds { get; set; } = new List<FilteredEventNodeId>()
    {
        new()
        {
            EventNodeId = "ns=16;s=DiagnosisLogbook",
            OpcFilters = new List<string>()
            {
                "i=2881"
            },
            IgnoreEventTypes = new List<string>()
            {
                "i=2787",
                "i=2788"
            }
        }
    };

    /// <summary>
    /// An instance made with new() already has the same node id, filter list and ignore list as the
    /// default entry above, unless they are set otherwise.
    /// </summary>
    public class FilteredEventNodeId
    {
        public string EventNodeId { get; set; } = "ns=16;s=DiagnosisLogbook";
        public IList<string> OpcFilters { get; set; } = new List<string>()
        {
            "i=2881"
        };

        public IList<string> IgnoreEventTypes { get; set; } = new List<string>()
        {
            "i=2787",
            "i=2788"
        };
    }
}
