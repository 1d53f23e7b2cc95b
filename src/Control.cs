/*
 * The animation controller that a Movement creates for a Model, through which Actor plays its
 * state.
 */
namespace Module
{
    public interface Control
    {
        bool Release();
        bool Play(string name);
        bool LockFace(float angle);
        void AddState(string name);
        void RemoveState(string name);
        void UpdateSpeed(float speed);
        void Update(double time);
    }
}
