/*
 * Four quality modes, each labelled by the converter with its own name.
 */
namespace ClipFit.App.Models;

public enum QualityMode
{
    Low,
    Balanced,
    High,
    Smart
}
