// Stand-in for Photon PUN 2, the game's networking. There is no network here: RPC records each
// call where the host reads it, and ReceiveRPC delivers a call arriving from another client to the
// [PunRPC] method of that name on the view's object, as Photon does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        /// <summary>
        /// Each RPC sent from this client, in order.
        /// </summary>
        public static readonly List<(PhotonView view, string method, RpcTarget target, object[] args)> Sent = new List<(PhotonView, string, RpcTarget, object[])>();

        public int ViewID;
        public bool IsMine;

        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => Sent.Add((this, methodName, target, parameters));

        public void ReceiveRPC(string methodName, params object[] parameters)
        {
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>())
            {
                var method = behaviour.GetType().GetMethod(methodName);
                if (method != null && method.GetCustomAttribute<PunRPC>() != null)
                {
                    method.Invoke(behaviour, parameters);
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        Others,
        MasterClient
    }

    public class PhotonTransformView : MonoBehaviour
    {
    }
}
