/*
 * Quits the application one second after the scene starts, using a coroutine launched from Start.
 */
using UnityEngine;
using System.Collections;

public class EndScreenController : MonoBehaviour
{
    void Start()
    {
        StartCoroutine(WaitAndEnd());
    }

    IEnumerator WaitAndEnd()
    {
        yield return new WaitForSeconds(1.0f);
        Application.Quit();
    }

    void Update()
    {
    }
}
