/*
 * Recycles GameObjects: Acquire reactivates the most recently released one, or builds a new one
 * with the factory. Release deactivates an object and stacks it for reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>자식 GameObject 풀(스택 재사용, 비면 팩토리로 생성)</summary>
    public sealed class ViewPool
    {
        readonly Func<GameObject> _factory;
        readonly Transform _parent;
        readonly Stack<GameObject> _free = new Stack<GameObject>();

        public ViewPool(Transform parent, Func<GameObject> factory)
        {
            _parent = parent; _factory = factory;
        }

        public GameObject Acquire()
        {
            GameObject go = _free.Count > 0 ? _free.Pop() : Create();
            go.SetActive(true);
            return go;
        }

        public void Release(GameObject go)
        {
            go.SetActive(false);
            _free.Push(go);
        }

        GameObject Create()
        {
            GameObject go = _factory();
            // Parenting happens only here, so a reused object keeps the parent it was given when
            // it was created.
            go.transform.SetParent(_parent, false);
            return go;
        }
    }
}
