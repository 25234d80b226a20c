/*
 * Empty MonoBehaviour that gives code outside components a host for running coroutines.
 */
using UnityEngine;

public class CoroutineRunner : MonoBehaviour
{
}
