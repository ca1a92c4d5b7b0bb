/*
 * Service and model requests as sealed records; each fixes a distinct kind string for
 * SwitchboardOperation and carries only ids.
 */
namespace Switchboard.App
{
    public sealed record SwitchServiceOperation(string ServiceId)
        : SwitchboardOperation("switch-service");

    /// <summary>
    /// Carries both ids, unlike SwitchServiceOperation, and uses kind "switch-service-model".
    /// </summary>
    public sealed record SwitchServiceAndModelOperation(string ServiceId, string ModelId)
        : SwitchboardOperation("switch-service-model");

    public sealed record SyncModelsOperation(string ServiceId)
        : SwitchboardOperation("sync-models");

    public sealed record ApplyModelOperation(string ServiceId, string ModelId)
        : SwitchboardOperation("apply-model");

    public sealed record AddModelOperation(string ServiceId, string ModelId)
        : SwitchboardOperation("add-model");
}
