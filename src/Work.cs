/*
 * A parameterless callback, used for Model's onload and Joystick's end of a move.
 */
namespace Module
{
    public delegate void Work();
}
