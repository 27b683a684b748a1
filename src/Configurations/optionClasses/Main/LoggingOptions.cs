/*
 * Reads the logging level from LOGGING_LEVEL, using 2 when it is unset.
 */
namespace valdano.Configurations.optionClasses.Main;

public class LoggingOptions {
    public int LoggingLevel = int.Parse(Environment.GetEnvironmentVariable("LOGGING_LEVEL") ?? "2");
}
