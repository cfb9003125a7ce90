/*
 * A wire record holding two float coordinates, written as gx and gy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace FenleZo.Net
{
    public sealed class WireSave { public float Gx, Gy; }   // {gx,gy}
}
