using UnityEngine;

public class TestScript : MonoBehaviour {

	// Use this for initialization
	void Start () {
        Vector3 neko = Camera.main.ScreenToWorldPoint(new Vector3(0, 0, 0));
        Vector3 bottomLeft = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, 0));
        transform.Find("LeftBottom").position=new Vector3(neko.x, neko.y, -0.1f);
        transform.Find("LeftTop").position = new Vector3(neko.x, bottomLeft.y, -0.1f);
        transform.Find("RightBottom").position = new Vector3(bottomLeft.x, neko.y, -0.1f);
        transform.Find("RightTop").position = new Vector3(bottomLeft.x, bottomLeft.y, -0.1f);
    }
	

	void Update () {
	
	}
}
