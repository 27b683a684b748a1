/*
 * Lets a component re-apply its settings from new MainOptions asynchronously.
 */
using System.Threading.Tasks;
using valdano.Configurations.optionClasses.Main;

namespace valdano.Configurations.optionClasses;

public interface IReloadable
{
    Task Reload(MainOptions mainOptions);
}
