/*
 * Finds named objects and components below a parent, destroys children, and clones graphics.
 */
using System.Collections.Generic;
using UnityEngine;

public static class GveUtil
{
    /// <summary>
    /// The first object of that name below parent, nearer levels first, inactive ones included; null if none.
    /// </summary>
    public static GameObject FindChild(GameObject parent, string name)
    {
        // A breadth-first search over the hierarchy. The parent's own name is never compared.
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(parent.transform);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.gameObject.name == name)
                {
                    return child.gameObject;
                }
                queue.Enqueue(child);
            }
        }
        return null;
    }

    public static T FindChildComponent<T>(GameObject parent, string name) where T : Component
    {
        GameObject child = FindChild(parent, name);
        // Null when no object has that name, or when the object lacks a T.
        return child == null ? null : child.GetComponent<T>();
    }

    public static GameObject FindGameObject(GameObject parent, string name)
    {
        return FindChild(parent, name);
    }

    public static T FindComponent<T>(GameObject parent, string name) where T : Component
    {
        return FindChildComponent<T>(parent, name);
    }

    public static void DestroyChildren(Transform parent)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            // Unity's Destroy runs at the end of the frame, so childCount does not shrink while
            // this loop runs.
            Object.Destroy(parent.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// A copy of the graphic beside it, under the same parent.
    /// </summary>
    public static GameObject CloneGraphic(GameObject graphic)
    {
        GameObject clone = Object.Instantiate(graphic, graphic.transform.parent);
        // Unity's Instantiate adds "(Clone)" to the name, so the original name is restored here.
        clone.name = graphic.name;
        return clone;
    }
}
