/*
 * Unity component with empty Start and Update hooks, so it does nothing.
 */
using UnityEngine;

public class EventView : MonoBehaviour
{
	private void Start()
	{
	}

	private void Update()
	{
	}
}
