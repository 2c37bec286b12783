// SKELETON (issue 9): compiles the callers; real behaviour pending.
using System;
using Assets.Scripts.Conf;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>One cell of a field (the Square or Hexa prefab): its point, value, state and colours.</summary>
    public class HexaScript : MonoBehaviour, IComparable<HexaScript>
    {
        public HexaPoint MyPoint { get; set; }
        public FieldScript MyFieldScript { get; set; }

        public void Init(GameSettings settings)
        {
        }

        public void SetTemporaryColor(Color color)
        {
        }

        public void ResetColor()
        {
        }

        public int CompareTo(HexaScript other)
        {
            return 0;
        }
    }
}
