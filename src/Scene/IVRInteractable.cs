namespace Diva.Scene
{
    /// <summary>
    /// An object the controller can touch or point at. The controller script calls these on the
    /// touched object's components besides the active tool's handlers.
    /// </summary>
    public interface IVRInteractable
    {
        void OnControllerEnter(CollisionParameters collision_parameters);
        void OnControllerStay(CollisionParameters collision_parameters);
        void OnControllerExit(CollisionParameters collision_parameters);
        void TriggerDownAndCollision(CollisionParameters collision_parameters);
        void TriggerStayAndCollision(CollisionParameters collision_parameters);
        void TriggerUpAndCollision(CollisionParameters collision_parameters);
        void LaserEnter(CollisionParameters collision_parameters);
        void LaserStay(CollisionParameters collision_parameters);
        void LaserExit(CollisionParameters collision_parameters);
        void TriggerDownAndLaser(CollisionParameters collision_parameters);
        void TriggerStayAndLaser(CollisionParameters collision_parameters);
        void TriggerUpAndLaser(CollisionParameters collision_parameters);
        void OnLaserPointerMenuClicked(CollisionParameters collision_parameters);
    }
}
