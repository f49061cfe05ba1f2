/*
 * Two capture source tabs, with Displays as the default value.
 */
namespace ClipFit.App.Views;

public enum CaptureSourceTab
{
    Displays,
    Applications
}
