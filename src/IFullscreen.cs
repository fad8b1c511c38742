/*
 * Lets a page react when fullscreen is switched on or off.
 */
namespace MideTro;

public interface IFullscreen
{
    void OnFullscreen(bool on);
}
