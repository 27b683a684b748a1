/*
 * Loads and saves the main YAML settings file. GetOptionsFromFile resolves the path from
 * SETTINGS_DIRECTORY and writes a serialized default object if no file exists. It then
 * deserializes the file, falling back to a fresh default object on any read or parse error.
 * WriteOptionsToFile serializes a given options object over the same path or an explicit one.
 */
using YamlDotNet.Serialization;
using valdano.Configurations.optionClasses.Main;
using ILogger = Serilog.ILogger;
using SLog = Serilog.Log;

namespace valdano.Configurations.optionClasses;

public class OptionClient {
    private static ILogger Log => SLog.ForContext<OptionClient>();

    public static MainOptions GetOptionsFromFile() {
        var config_file_path = GetConfigFilePath();
        Log.Information("trying to read options from " + config_file_path);
        return GetOptionsFromFile<MainOptions>(config_file_path);
    }

    private static T GetOptionsFromFile<T>(string filePath, bool silent = false) where T : new() {

        var fullPath = filePath;
        
        // If the path cannot be resolved, the raw path is kept rather than aborting.
        try {
            fullPath = Path.GetFullPath(filePath);
        } catch (Exception e) {
            Log.Error(e, $"unable to parse {filePath} into a real path, trying to use as it is");
        }

        
        if (File.Exists(fullPath))
            Log.Debug($"found yaml file at {fullPath}. Reading options now");
        else {
            // Errors while creating the directory or writing the default file are not caught here
            // and propagate to the caller.
            Log.Error($"could not find any yaml file at {fullPath}. Creating a default one");
            var serializer = new SerializerBuilder()
                .Build();
            var yamlString = serializer.Serialize(new T());

            // Ensure the directory exists before attempting to write the file
            var directoryPath = Path.GetDirectoryName(fullPath);
            if (directoryPath != null && !Directory.Exists(directoryPath)) {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllText(fullPath, yamlString);
        }

        try {
            // Keys without a matching member are ignored instead of failing the whole read.
            var deserializer = new DeserializerBuilder()
                .IgnoreUnmatchedProperties()
                .Build();
            using (var streamReader = new StreamReader(fullPath)) {
                var deseralizedObject = deserializer.Deserialize<T>(streamReader);
                if (!silent) Log.Debug($"found these options:\n{deseralizedObject}");

                // An empty file deserializes to null, so a default object is returned instead.
                return deseralizedObject ?? new T();
            }
        } catch (Exception e) {
            Log.Error(e, $"Could not read yaml file at dir {fullPath}");
            return new T();
        }
    }

    public static string GetConfigFilePath() {
        // Relative paths resolve against the working directory; when the variable is unset this
        // gives <cwd>/Configurations/Files/mainSettings.yaml.
        var configDir = Environment.GetEnvironmentVariable("SETTINGS_DIRECTORY") ?? "./Configurations/Files/";

        var settingsFilePath = Path.Combine(configDir, "mainSettings.yaml");
        Log.Information("using config file path " +settingsFilePath);
        return Path.GetFullPath(settingsFilePath);
    }

    public static void WriteOptionsToFile<T>(T options, string? filePath = null) where T : new() {
        if (string.IsNullOrEmpty(filePath)) filePath = GetConfigFilePath();

        var yamlString = new SerializerBuilder()
            .Build()
            .Serialize(options);

        // Overwrites the whole file; unlike the read path, it does not create a missing directory.
        File.WriteAllText(filePath, yamlString);
    }
}
