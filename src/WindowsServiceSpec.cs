/*
 * Immutable record carrying a service's name, display name and description.
 */
namespace IntegracaoMix.Setup;

internal record WindowsServiceSpec(string Name, string DisplayName, string Description);
