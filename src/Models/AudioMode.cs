/*
 * Four audio choices; the converter labels Both as system audio plus microphone.
 */
namespace ClipFit.App.Models;

public enum AudioMode
{
    NoAudio,
    SystemAudio,
    Microphone,
    Both
}
