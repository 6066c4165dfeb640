/*
 * Declares ShuttleCockpitHud as a MonoBehaviour with no members of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class ShuttleCockpitHud : MonoBehaviour
{
}
