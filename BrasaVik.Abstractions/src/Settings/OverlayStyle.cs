/*
 * Visual style of the overlay: Classic or Capsule.
 */
namespace BrasaVik.Abstractions.Settings;

public enum OverlayStyle
{
    Classic,
    Capsule
}
