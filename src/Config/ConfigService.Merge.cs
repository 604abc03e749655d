using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace SELVILOR.App.Config;

public sealed partial class ConfigService
{
    /// <summary>
    /// Reads the user's YAML into the model, normalises and migrates it, and returns it with the
    /// text it saves as: every key the model knows, with the user's values merged over the
    /// defaults. Load writes that text back when it differs from the file.
    /// </summary>
    private static (AppConfig Config, string MergedYaml) MergeYaml(string yaml)
    {
        var dto = Deserializer.Deserialize<ConfigDto>(yaml)
            ?? throw new InvalidDataException("config file holds no settings");
        var config = MapFromDto(dto);
        ConfigNormalizer.Apply(config, yamlHadLocalLlmOptInKey: dto.Ai?.LocalLlmOptIn is not null);
        ConfigLoadPolicy.Apply(config);
        return (config, Serializer.Serialize(MapToDto(config)));
    }

    /// <summary>A deep copy of a config, made the way a load makes one (normalised and migrated).</summary>
    public static AppConfig LoadFromSnapshot(AppConfig source)
        => MergeYaml(Serializer.Serialize(MapToDto(source))).Config;

    /// <summary>
    /// The ai section, falling back to the legacy keys (refine.backend, translation.style and
    /// output.refine_enabled) that older files carry.
    /// </summary>
    private static AiConfig MapAiFromDto(ConfigDto dto)
    {
        var defaults = new AiConfig();
        return new AiConfig
        {
            Enabled = dto.Ai?.Enabled ?? defaults.Enabled,
            RefineEnabled = dto.Ai?.RefineEnabled ?? dto.Output?.RefineEnabled ?? defaults.RefineEnabled,
            TranslateEnabled = dto.Ai?.TranslateEnabled ?? defaults.TranslateEnabled,
            Backend = dto.Ai?.Backend ?? dto.Refine?.Backend ?? defaults.Backend,
            Style = dto.Ai?.Style ?? dto.Translation?.Style ?? defaults.Style,
            CloudModel = dto.Ai?.CloudModel ?? defaults.CloudModel,
            LocalModel = dto.Ai?.LocalModel ?? defaults.LocalModel,
            LocalLlmOptIn = dto.Ai?.LocalLlmOptIn,
        };
    }

    /// <summary>Writes DateTimeOffset values in the round-trip "o" form and reads any form DateTimeOffset parses.</summary>
    private sealed class DateTimeOffsetYamlConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?);

        public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
        {
            var scalar = parser.Consume<Scalar>();
            if (type == typeof(DateTimeOffset?) && (scalar.Value.Length == 0 || scalar.Value is "~" or "null"))
                return null;
            return DateTimeOffset.Parse(
                scalar.Value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
        {
            var text = value is DateTimeOffset stamp
                ? stamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            emitter.Emit(new Scalar(text));
        }
    }
}
