using Diva.Scene.View.OrientationLabel;
using Diva.Scene.View.Projections;

namespace Diva.Scene.View
{
    /// <summary>
    /// The view tools of one volume.
    /// </summary>
    public class ViewInstance
    {
        public ProjectionsInstance _projections_instance;
        public OrientationLabelInstance _orientation_label_instance;
    }
}
