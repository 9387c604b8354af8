namespace TorlaVel.Scanner;

/// <summary>The mouse button of a <see cref="Keybind"/>; None when the trigger is a key.</summary>
internal enum MouseKey { None, Left, Right, Middle, X1, X2 }
