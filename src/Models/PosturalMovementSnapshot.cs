/*
 * Immutable record of movement counts by type, plus the latest movement's type and time.
 */
using System;

namespace ErgoWatchPro.Models;

/// <summary>Snimak završenih korisnikovih pokreta tela.</summary>
public sealed record PosturalMovementSnapshot(
    int TotalMovements,
    int HeadTurnMovements,
    int LateralTiltMovements,
    bool EventCompleted,
    string LastMovementType,
    DateTime? LastMovementAt)
{
    /// <summary>
    /// Each read returns a new instance with null time.
    /// </summary>
    public static PosturalMovementSnapshot Empty => new(0, 0, 0, false, string.Empty, null);
}
