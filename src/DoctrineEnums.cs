/*
 * Names the doctrine gestures and sound kinds as two plain enums.
 */
namespace DoctrineMod
{
    public enum DoctrineGesture { None, Deploy, Ultimate, Momentum, Primary }
    public enum DoctrineSound { Primary, InfusedShot, Infuse, Drones, Momentum, Deliverance }
}
