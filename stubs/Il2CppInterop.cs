// Stand-in for the IL2CPP interop layer: the game's wrapped types share this base class, whose
// TryCast gives the object as T, or null when it is not one. Outside IL2CPP that is a plain cast.
// It sits in the interop namespace that src/ imports by its full name.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppObjectBase
{
    public T TryCast<T>() where T : Il2CppObjectBase => this as T;
}
