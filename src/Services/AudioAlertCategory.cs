/*
 * Eight audio alert kinds, named like AppSettings' eight Speak flags.
 */
namespace ErgoWatchPro.Services;

public enum AudioAlertCategory
{
    Posture,
    Break,
    Visual,
    Respiratory,
    Hygiene,
    System,
    Calibration,
    Positive
}
