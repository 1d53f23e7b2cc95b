namespace Module
{
    public class Joystick
    {
        public delegate void Direction(float x, float y);

        // The game listens here: a direction of length up to 1, then the end of the move.
        public static event Direction OnMove;
        public static event Work OnMoveEnd;

        public void Move(float x, float y)
        {
            if (OnMove != null) OnMove(x, y);
        }

        public void MoveEnd()
        {
            if (OnMoveEnd != null) OnMoveEnd();
        }

        public void Dispose()
        {
            MoveEnd();
        }
    }
}
