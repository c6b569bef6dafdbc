using System;

namespace ErgoWatchPro.Models;

/// <summary>Stanje korisnikovog označenog privremenog položaja tela.</summary>
public sealed record MarkedFlexionSnapshot(
    bool Active,
    bool EventStarted,
    TimeSpan CurrentDuration,
    int SessionEvents);
