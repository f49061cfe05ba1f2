/*
 * The two colour themes the app offers, Dark being the default.
 */
namespace ClipFit.App.Models;

public enum AppTheme
{
    Dark,
    Light
}
