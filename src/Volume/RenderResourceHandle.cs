namespace Diva.Volume
{
    /// <summary>
    /// Names one volume in the scene. _system_id is the volume's index in
    /// ContextScene._render_volumes; _type tells what kind of resource the handle points to.
    /// </summary>
    public class RenderResourceHandle
    {
        public enum Type
        {
            Primary
        }

        public int _system_id;
        public Type _type;
    }
}
