/*
 * Holds one set of configuration values and turns it into a byte sequence with Write and back into
 * a new object with Read, using the Netcode FastBufferWriter and FastBufferReader. The buffer
 * carries no field names or tags. Write and Read must therefore list the same fields, with the
 * same types, in the same order. Adding, removing or reordering a field in only one of them shifts
 * every value read after that point.
 */
using Unity.Netcode;

namespace ShotGunDoom.Config;

internal sealed class SyncedConfigData
{
    public bool EnablePixelShader;
    public float PixelFilterWidth;
    public float PixelFilterIntensity;
    public float ViewDistanceMultiplier;
    public bool EnableDoomLight;
    public bool ClampCameraPitch;
    public bool EnableHeadBob;
    public bool EnableMusic;
    public bool PlayGroundMusic;
    public int StartingShells;
    public int StartingHealth;
    public int StartingArmor;
    public string ExcludedEnemies;

    /// <summary>
    /// Writes every field in declaration order. The order here defines the byte layout that Read
    /// expects.
    /// </summary>
    public void Write(FastBufferWriter writer)
    {
        writer.WriteValueSafe(EnablePixelShader);
        writer.WriteValueSafe(PixelFilterWidth);
        writer.WriteValueSafe(PixelFilterIntensity);
        writer.WriteValueSafe(ViewDistanceMultiplier);
        writer.WriteValueSafe(EnableDoomLight);
        writer.WriteValueSafe(ClampCameraPitch);
        writer.WriteValueSafe(EnableHeadBob);
        writer.WriteValueSafe(EnableMusic);
        writer.WriteValueSafe(PlayGroundMusic);
        writer.WriteValueSafe(StartingShells);
        writer.WriteValueSafe(StartingHealth);
        writer.WriteValueSafe(StartingArmor);
        // A null string is written as an empty string, so Read gives back "" and never null for
        // ExcludedEnemies.
        writer.WriteValueSafe(ExcludedEnemies ?? string.Empty);
    }

    /// <summary>
    /// Builds a fresh instance and fills each field through out parameters, in exactly the sequence
    /// Write used.
    /// </summary>
    public static SyncedConfigData Read(FastBufferReader reader)
    {
        SyncedConfigData data = new SyncedConfigData();
        reader.ReadValueSafe(out data.EnablePixelShader);
        reader.ReadValueSafe(out data.PixelFilterWidth);
        reader.ReadValueSafe(out data.PixelFilterIntensity);
        reader.ReadValueSafe(out data.ViewDistanceMultiplier);
        reader.ReadValueSafe(out data.EnableDoomLight);
        reader.ReadValueSafe(out data.ClampCameraPitch);
        reader.ReadValueSafe(out data.EnableHeadBob);
        reader.ReadValueSafe(out data.EnableMusic);
        reader.ReadValueSafe(out data.PlayGroundMusic);
        reader.ReadValueSafe(out data.StartingShells);
        reader.ReadValueSafe(out data.StartingHealth);
        reader.ReadValueSafe(out data.StartingArmor);
        reader.ReadValueSafe(out data.ExcludedEnemies);
        return data;
    }
}
