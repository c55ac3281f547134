/*
 * Plain value type with one public float field, HealthBefore, and no behavior of its own.
 */
namespace SleeperAlert;

internal struct DamageSnapshot
{
    public float HealthBefore;
}
