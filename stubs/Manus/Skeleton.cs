// Stand-in for the Manus glove SDK's skeleton component (Manus.Skeletons): it holds the skeleton description,
// lists the object's hierarchy as nodes, and each frame while enabled and connected writes the glove data to the
// chains' nodes, then calls onDataApplied. No glove exists here: the glove data is each chain node's local rotation
// as taken at SetupNodes, turned by the setting MANUS_ANGLE degrees (default 0) about its local Z axis.
using System;
using System.Globalization;
using System.Collections.Generic;
using Manus.CoreSDK;
using UnityEngine;

namespace Manus.Skeletons
{
    public class Skeleton : MonoBehaviour
    {
        public SkeletonData skeletonData = new SkeletonData();

        List<Quaternion> m_RestRotations = new List<Quaternion>();

        /// <summary>Called after each frame's glove data has been applied.</summary>
        public Action onDataApplied;

        public void ResetSkeletonData()
        {
            skeletonData = new SkeletonData();
        }

        /// <summary>Lists this object and all its descendants (depth first, sibling order) as nodes; a node's id is its index.</summary>
        public void SetupNodes()
        {
            skeletonData.nodes = new List<Node>();
            m_RestRotations.Clear();
            AddNode(transform);
        }

        void AddNode(Transform t)
        {
            Node n = new Node();
            n.unityTransform = t;
            skeletonData.nodes.Add(n);
            m_RestRotations.Add(t.localRotation);
            for (int i = 0; i < t.childCount; i++) AddNode(t.GetChild(i));
        }

        void Update()
        {
            if (ManusManager.communicationHub?.currentState != CommunicationHub.State.Connected) return;
            float angle;
            if (!float.TryParse(Environment.GetEnvironmentVariable("MANUS_ANGLE"), NumberStyles.Float, CultureInfo.InvariantCulture, out angle)) angle = 0;
            Quaternion turn = Quaternion.Euler(0, 0, angle);
            foreach (Chain chain in skeletonData.chains)
                foreach (uint id in chain.nodeIds)
                    skeletonData.nodes[(int)id].unityTransform.localRotation = m_RestRotations[(int)id] * turn;
            onDataApplied?.Invoke();
        }
    }

    [Serializable]
    public class SkeletonData
    {
        public SkeletonType type = SkeletonType.Invalid;
        public SkeletonSettings settings = new SkeletonSettings();
        public List<Node> nodes = new List<Node>();
        public List<Chain> chains = new List<Chain>();
    }

    [Serializable]
    public class SkeletonSettings
    {
        public bool scaleToTarget;
        public bool useEndPointApproximations;
        public SkeletonTargetType targetType = SkeletonTargetType.Invalid;
        public SkeletonTargetUserIndexData skeletonTargetUserIndexData = new SkeletonTargetUserIndexData();
    }

    [Serializable]
    public class Node
    {
        public Transform unityTransform;
    }

    [Serializable]
    public class Chain
    {
        public uint id;
        public ChainType type = ChainType.Invalid;
        public Side dataSide = Side.Invalid;
        public ChainType appliedDataType = ChainType.Invalid;
        public List<uint> nodeIds = new List<uint>();
        public ChainSettings settings = new ChainSettings();
    }

    [Serializable]
    public class ChainSettings
    {
        public ChainSettingsHand hand = new ChainSettingsHand();
        public ChainSettingsFinger finger = new ChainSettingsFinger();
    }

    [Serializable]
    public class ChainSettingsHand
    {
        public HandMotion handMotion = HandMotion.None;
        public int[] fingerChainIds = new int[0];
    }

    [Serializable]
    public class ChainSettingsFinger
    {
        public int handChainId = -1;
    }
}
