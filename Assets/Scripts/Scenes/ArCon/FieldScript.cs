/*
 * Builds and keeps a grid of cell objects under this component's transform, in a square or
 * hexagonal layout chosen by GameApp.IsSquare. Init rebuilds the grid only when the layout kind or
 * the dimensions differ from the last build; otherwise it keeps the existing cells and
 * re-initialises them from the game settings. It then fits the background to the outer rectangle
 * and caches the grid's border coordinates. Init reads the rectangles stored by setRectangles, so
 * that call has to come first, and the controller stored by Init is needed by InitHpArrContent and
 * ResetHexas.
 */
using Assets.Scripts.App;
using Assets.Scripts.DataModels;
using Assets.Scripts.Util;
using Assets.Scripts.Util.HexagonUtil;
using Prefabs;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
  public class FieldScript : MonoBehaviour
  {
    /// <summary>
    /// -1 means no grid has been built yet; Init compares these with the requested dimensions to
    /// decide whether to rebuild.
    /// </summary>
    private int builtColumns = -1;
    private int builtHalfRows = -1;
    private HexagonUtil.Rectangle rectOuter;
    private HexagonUtil.Rectangle rectInner;

    public GameObject BackgroundGO;
    /// <summary>
    /// DestroyCells empties this, so no entries are kept for cells of a destroyed grid.
    /// </summary>
    public Dictionary<HexaState, SortedSet<HexaScript>> HexasByState = new Dictionary<HexaState, SortedSet<HexaScript>>();
    private GameControllerScript ctrScript;

    public FieldType MyFieldType { get; set; }

    public bool IsPlayField => MyFieldType == FieldType.PlayField;

    public bool IsChooseField => MyFieldType == FieldType.ChooseField;

    public void setRectangles(HexagonUtil.Rectangle rectOuter, HexagonUtil.Rectangle rectInner)
    {
      this.rectOuter = rectOuter;
      this.rectInner = rectInner;
    }

    public GameControllerScript Controller => ctrScript;

    public GameModeType ResolveGameMode()
    {
      // Returns the enum's default value when there is no controller or no Disp, for example
      // before Init has run.
      return ctrScript?.Disp?.GameMode ?? default(GameModeType);
    }

    private float leftBorderX;
    private float rightBorderX;
    private float bottomBorderY;
    private float topBorderY;
    private bool InitializeComplete = false;
    private ICellGrid<HexaScript> hpArr = null;
    private bool builtSquare;

    public ICellGrid<HexaScript> HpArr => hpArr;

    public void SetBackgroundColor(Color backgroundColor)
    {
      if (BackgroundGO == null)
      {
        return;
      }

      var bgSpriteRenderer = BackgroundGO.GetComponent<SpriteRenderer>();
      if (bgSpriteRenderer != null)
      {
        bgSpriteRenderer.color = backgroundColor;
      }
    }

    public void Init(GameControllerScript ctr, Color backgroundColor, int columnCount, int halfRowCount)
    {
      ctrScript = ctr;

      bool isSquare = GameApp.IsSquare;
      // Rebuilds when there is no grid yet, or the layout kind or size changed; for example,
      // switching from hexagons to squares at the same 10 columns still rebuilds because
      // builtSquare differs.
      if (hpArr == null || builtSquare != isSquare ||
          builtColumns != columnCount || builtHalfRows != halfRowCount)
      {
        DestroyCells();
        hpArr = isSquare ? new SquarePointArr<HexaScript>() : new HexaPointArr<HexaScript>();
        builtSquare = isSquare;
        builtColumns = columnCount;
        builtHalfRows = halfRowCount;
      }

      // Runs on a reused grid too, so the points are recomputed for the current inner rectangle.
      hpArr.Init(rectInner, columnCount, halfRowCount, 1, 1);
      InitHpArrContent();

      var bgTransform = BackgroundGO.transform;
      bgTransform.localPosition = new Vector3(rectOuter.MiddleX(), rectOuter.MiddleY(), bgTransform.localPosition.z);
      bgTransform.localScale = new Vector3(rectOuter.Width(), rectOuter.Height(), 1);

      var spriteRenderer = bgTransform.gameObject.GetComponent<SpriteRenderer>();
      // The choose field takes its background order from ChoiceFieldIcons; every other field type
      // uses a fixed -10.
      spriteRenderer.sortingOrder = IsChooseField ? ChoiceFieldIcons.BackgroundSortingOrder : -10;
      spriteRenderer.color = backgroundColor;

      // Copied after the grid's Init so they match the latest layout; InitializeComplete is set
      // last.
      leftBorderX = hpArr.leftBorderX;
      rightBorderX = hpArr.rightBorderX;
      bottomBorderY = hpArr.bottomBorderY;
      topBorderY = hpArr.topBorderY;
      InitializeComplete = true;
    }

    public void InitHpArrContent()
    {
      // Needs ctrScript, so this can only run after Init has stored the controller.
      var cellScaleMult = ctrScript.gamset.GetCellScaleMults(GameApp.IsSquare);
      var xScaleMult = cellScaleMult.xMult;
      var yScaleMult = cellScaleMult.yMult;

      var prefabName = GameApp.IsSquare ? "Prefabs/Square" : "Prefabs/Hexa";
      var cellPrefab = Resources.Load<GameObject>(prefabName);
      // A missing square prefab falls back to the hexagon prefab; there is no fallback when the
      // hexagon prefab is missing.
      if (cellPrefab == null && GameApp.IsSquare)
      {
        cellPrefab = Resources.Load<GameObject>("Prefabs/Hexa");
      }
      for (int column = 0; column < hpArr.GetColumnCount(); column++)
      {
        for (int row = 0; row < hpArr.GetRowCount(column); row++)
        {
          var currentHexaPoint = hpArr.GetPoint(column, row);
          var cellObj = hpArr.GetObj(column, row);

          // New cells are created only for empty slots, so on a reused grid the existing objects
          // are kept and only re-initialised below.
          if (cellObj == null)
          {
            var cell = Object.Instantiate(cellPrefab, transform);
            cellObj = cell.GetComponent<HexaScript>();
            hpArr.SetObjByIdx(cellObj, column, row);

            cell.transform.localPosition = new Vector3(currentHexaPoint.WorldX, currentHexaPoint.WorldY, 0);
            cell.transform.localScale = new Vector3(xScaleMult * hpArr.CommonMult, yScaleMult * hpArr.CommonMult, 0);

            cellObj.MyPoint = currentHexaPoint;
            cellObj.MyFieldScript = this;
          }

          cellObj.Init(ctrScript.Disp.MyUserConf.MyGameSettings);
        }
      }
    }

    private void DestroyCells()
    {
      HexasByState.Clear();

      var children = new List<GameObject>();

      // Gathers the children first, because DestroyImmediate removes a child at once and would
      // shift the indices during this loop. Only children with a HexaScript are gathered, so the
      // background and other children stay.
      for (var i = 0; i < transform.childCount; i++)
      {
        var child = transform.GetChild(i);
        if (child.GetComponent<HexaScript>() != null)
        {
          children.Add(child.gameObject);
        }
      }

      for (int i = 0; i < children.Count; i++)
      {
        if (Application.isPlaying)
        {
          Destroy(children[i]);
        }
        else
        {
          DestroyImmediate(children[i]);
        }
      }

      // Clearing the reference lets Init create a new, empty grid.
      hpArr = null;
    }

    public bool isInitializeComplete()
    {
      return InitializeComplete;
    }

    public void ResetHexas()
    {
      if (hpArr != null)
      {
        for (int column = 0; column < hpArr.GetColumnCount(); column++)
        {
          for (int row = 0; row < hpArr.GetRowCount(column); row++)
          {
            // Expects every slot to hold a cell, as after InitHpArrContent; an empty slot would
            // fail here.
            hpArr.GetObj(column, row).Init(ctrScript.Disp.MyUserConf.MyGameSettings);
          }
        }
      }
    }

    void Update()
    {
    }

    public float getLeftBorderX()
    {
      return leftBorderX;
    }

    public float getRightBorderX()
    {
      return rightBorderX;
    }

    public float getBottomBorderY()
    {
      return bottomBorderY;
    }

    public float getTopBorderY()
    {
      return topBorderY;
    }

    public ICellGrid<HexaScript> getHpArr()
    {
      return hpArr;
    }
  }
}
