/*
 * Holds one nullable flag, where null is distinct from false.
 */
namespace MutagenicWilds;

internal sealed class ConfigurationManagerAttributes {
    public bool? IsAdvanced;
}
