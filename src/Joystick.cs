namespace Module
{
    public class Joystick
    {
        public delegate void Direction(float x, float y);

        // The game listens here: a direction of length up to 1, then the end of the move.
        public static event Direction OnMove;
        public static event Work OnMoveEnd;

        private bool moving;

        public void Move(float x, float y)
        {
            moving = true;
            if (OnMove != null) OnMove(x, y);
        }

        public void MoveEnd()
        {
            if (!moving) return;
            moving = false;
            if (OnMoveEnd != null) OnMoveEnd();
        }

        public void Dispose()
        {
            MoveEnd();
        }
    }
}
