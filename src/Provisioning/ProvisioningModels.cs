/*
 * Provisioning progress: each ProvisionStepStatus defaults to Pending and changes State and Detail
 * as work runs, and ProvisionResult collects these steps.
 */
using System.Collections.Generic;

namespace HotelTvProvisioner.Provisioning;

public sealed class ProvisionStepStatus
{
    public required string Name { get; init; }
    public StepState State { get; set; } = StepState.Pending;
    public string Detail { get; set; }
}

/// <summary>
/// Pending is the first member, so it is zero, and an unset StepState reads as Pending.
/// </summary>
public enum StepState { Pending, Running, Ok, Warn, Failed }

public sealed class ProvisionResult
{
    public bool Success { get; init; }
    public List<ProvisionStepStatus> Steps { get; init; } = new();
    public string? FailureReason { get; init; }
}
