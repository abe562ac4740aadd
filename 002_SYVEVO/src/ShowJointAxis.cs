/*
 * Draws editor gizmos for every transform under the chosen roots, or under this object when none
 * are set. Blue, green and red lines follow each transform's local Z, Y and X axes, and a white
 * line joins each transform to its parent. The lists are captured in OnEnable, so hierarchy
 * changes show only after re-enabling, and nothing is drawn before OnEnable has run.
 */
using UnityEngine;

public class ShowJointAxis : MonoBehaviour
{

    public float lineLength = 0.1f;
    public GameObject[] showStartGOs;

    System.Collections.Generic.List<Transform[]> showJoints;

    void OnEnable()
    {
        showJoints = new System.Collections.Generic.List<Transform[]>();

        

        if(showStartGOs != null && showStartGOs.Length > 0)
        {
            foreach(var g in showStartGOs)
            {
                showJoints.Add(g.GetComponentsInChildren<Transform>());
            }
        }
        else
        {
            showJoints.Add(gameObject.GetComponentsInChildren<Transform>());
        }
    }

    void OnDrawGizmos()
    {
        if(showJoints != null)
        {
            int goCount = showJoints.Count;
            for (int k = 0; k < goCount;k++)
            {
                int iLocalIdx = 0;
                foreach (var child in showJoints[k])
                {
                    // Z
                    Gizmos.color = Color.blue;
                    Gizmos.DrawLine(child.position, child.position + child.forward * lineLength);

                    // Y
                    Gizmos.color = Color.green;
                    Gizmos.DrawLine(child.position, child.position + child.up * lineLength);

                    // X
                    Gizmos.color = Color.red;
                    Gizmos.DrawLine(child.position, child.position + child.right * lineLength);
                    

                    // The first entry of each array is the root itself, returned first by
                    // GetComponentsInChildren, so it gets no parent line.
                    if(iLocalIdx > 0)
                    {
                        Gizmos.color = Color.white;
                        Gizmos.DrawLine(child.parent.position, child.position);
                    }
                    iLocalIdx++;
                }
            }
        }
    }
}
