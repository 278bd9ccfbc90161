namespace Diva.Scene.Interaction
{
    /// <summary>
    /// The six faces of a volume box. In the box's local space Front is -z, Back +z, Top +y,
    /// Bottom -y, Left -x and Right +x. ToString() is the text of the orientation label.
    /// </summary>
    public enum BoxFace
    {
        Front,
        Back,
        Top,
        Bottom,
        Left,
        Right
    }
}
