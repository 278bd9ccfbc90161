using Diva.Scene.Interact.Selector;

namespace Diva.Scene.Interact
{
    /// <summary>
    /// The interaction tools of one volume and the state of its interact button.
    /// </summary>
    public class InteractInstance
    {
        public bool _interact_button_enabled;
        public SelectorInstance _selector_instance;
    }
}
