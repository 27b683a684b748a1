/*
 * Shape of one watched data point: display name, current value and node id.
 */
namespace valdano.clients;

public interface IMonitoredItem
{
    public string DisplayName { get; set; }

    public string Value { get; set; }

    public string NodeId { get; set; }
}
