namespace Ixtarex.Engine
{
    /// <summary>
    /// How a sprite's material blends: each value picks the technique of the same meaning.
    /// </summary>
    public enum SpriteTechnique
    {
        AlphaBlend,
        Additive,
        Opaque,
        Premultiplied
    }
}
