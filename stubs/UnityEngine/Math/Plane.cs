// Stand-in for the Unity engine: Plane (plain math, written from the game's callers).
using System;
using System.Globalization;

namespace UnityEngine
{
}
