/*
 * Moves four named children to the screen's corners, in world space, on start.
 */
using UnityEngine;

public class TestScript : MonoBehaviour {

	// Use this for initialization
	void Start () {
        // Pixel (0,0) is the screen's bottom-left corner, and Screen.width and Screen.height give
        // the top-right corner.
        Vector3 bottomLeft = Camera.main.ScreenToWorldPoint(new Vector3(0, 0, 0));
        Vector3 topRight = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, 0));
        // Each corner takes its x and y from one of the two converted points, and its z is set to
        // -0.1.
        transform.Find("LeftBottom").position=new Vector3(bottomLeft.x, bottomLeft.y, -0.1f);
        transform.Find("LeftTop").position = new Vector3(bottomLeft.x, topRight.y, -0.1f);
        transform.Find("RightBottom").position = new Vector3(topRight.x, bottomLeft.y, -0.1f);
        transform.Find("RightTop").position = new Vector3(topRight.x, topRight.y, -0.1f);
    }
	

	void Update () {
	
	}
}
