// Stand-in for the Unity engine's Animator, with its layers and parameters but no controller of its
// own (whoever builds the creature sets the layers and moves their states), and for the
// NavMeshAgent, whose movement EnemyAI does.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public int shortNameHash;
        public float normalizedTime;
        public float length;
        public float speed;
        public float speedMultiplier;
    }

    public class Animator : Behaviour
    {
        public sealed class Layer
        {
            public string name;
            public float weight;
            public AnimatorStateInfo current;
            public AnimatorStateInfo next;
            public bool inTransition;
        }

        public readonly List<Layer> layers = [];
        /// <summary>
        /// The triggers set and not yet taken by the controller.
        /// </summary>
        public readonly HashSet<string> triggers = [];
        private readonly Dictionary<int, float> floats = [];
        public float speed = 1f;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char character in name)
                {
                    hash = (hash ^ character) * 16777619;
                }
                return hash;
            }
        }

        public int GetLayerIndex(string layerName) => layers.FindIndex(layer => layer.name == layerName);
        public float GetLayerWeight(int layerIndex) => layers[layerIndex].weight;
        public void SetLayerWeight(int layerIndex, float weight) => layers[layerIndex].weight = weight;
        public bool IsInTransition(int layerIndex) => layers[layerIndex].inTransition;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layers[layerIndex].current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => layers[layerIndex].next;

        /// <summary>
        /// A hash of 0 keeps the layer's current state and only sets its time.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            Layer played = layers[layer];
            if (stateNameHash != 0)
            {
                played.current.shortNameHash = stateNameHash;
            }
            played.current.normalizedTime = normalizedTime;
        }

        public float GetFloat(string name) => floats.TryGetValue(StringToHash(name), out float value) ? value : 0f;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => floats[id] = value;

        /// <summary>
        /// Damped: moves toward the value with the time constant dampTime.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            floats.TryGetValue(id, out float current);
            floats[id] = dampTime > 0f ? Mathf.Lerp(current, value, 1f - Mathf.Exp(-deltaTime / dampTime)) : value;
        }

        public void SetTrigger(string name) => triggers.Add(name);
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public Vector3 destination;
    }
}
