using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Sim
{
    // 공간 격자 — 타일 단위 셀에 이동체를 담는다.
    public sealed class MoverGrid
    {
        readonly Dictionary<int, List<INavMover>> _cells = new();
        readonly List<int> _usedKeys = new(64);   // 사용된 셀 키 — Clear에서 전체 셀 순회 방지

        public void Clear()
        {
            // 사용된 셀만 비운다
            for (int i = 0; i < _usedKeys.Count; i++) _cells[_usedKeys[i]].Clear();
            _usedKeys.Clear();
        }

        public void Insert(INavMover o)
        {
            // Positions are floored to whole tiles, so negative coordinates such as -0.3 land in
            // tile -1, not 0.
            int key = Nav.TileKey(Mathf.FloorToInt(o.X), Mathf.FloorToInt(o.Y));
            // Cell lists are created once and kept across Clear calls, so later frames reuse them
            // without allocating.
            if (!_cells.TryGetValue(key, out var cell)) { cell = new List<INavMover>(4); _cells[key] = cell; }
            // A key is recorded only when its cell goes from empty to occupied, so each used cell
            // appears once in _usedKeys.
            if (cell.Count == 0) _usedKeys.Add(key);
            cell.Add(o);
        }

        // 반경 r 이내 후보는 바깥 리스트에 담아 돌려줌 (호출부가 거리 검사)
        public void Query(float x, float y, float r, List<INavMover> outList)
        {
            // Results include every mover in the covering tile square, which can lie outside the
            // radius r, so callers must still check distance.
            outList.Clear();
            // The square spans floor(x−r) to floor(x+r); e.g. x=5.5, r=1 covers tiles 4 through 6.
            int minX = Mathf.FloorToInt(x - r), maxX = Mathf.FloorToInt(x + r);
            int minY = Mathf.FloorToInt(y - r), maxY = Mathf.FloorToInt(y + r);
            for (int gx = minX; gx <= maxX; gx++)
                for (int gy = minY; gy <= maxY; gy++)
                    if (_cells.TryGetValue(Nav.TileKey(gx, gy), out var cell))
                        for (int i = 0; i < cell.Count; i++) outList.Add(cell[i]);
        }
    }
}
