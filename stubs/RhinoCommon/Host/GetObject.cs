// Stand-in for the CAD host (RhinoCommon): interactive object picking. The user's clicks come
// from a queue that the driver fills beforehand, one entry per Get/GetMultiple.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Object = 12 }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        /// <summary>
        /// The user's picks: each entry is the ids clicked for one Get/GetMultiple; an empty entry
        /// is Enter, no entry left is Escape.
        /// </summary>
        public static Queue<Guid[]> PickQueue { get; } = new Queue<Guid[]>();

        string prompt = "";
        bool acceptNothing;
        Result result = Result.Cancel;
        ObjRef[] picked = new ObjRef[0];

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        public int ObjectCount => picked.Length;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }
        public void AcceptNothing(bool enable) => acceptNothing = enable;
        public Result CommandResult() => result;
        public ObjRef Object(int index) => picked[index];
        public ObjRef[] Objects() => picked.ToArray();

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>
        /// Takes the next queue entry: ids of objects the filter refuses are not clickable; beyond
        /// maximumNumber (0 = no limit) the pick ends.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            RhinoApp.WriteLine(prompt);
            picked = new ObjRef[0];
            var doc = RhinoDoc.ActiveDoc;
            if (PickQueue.Count == 0) { result = Result.Cancel; return GetResult.Cancel; }
            var objects = PickQueue.Dequeue().Select(id => doc.Objects.FindId(id)).Where(o => o != null && Accepts(o.ObjectType)).ToList();
            if (maximumNumber > 0) objects = objects.Take(maximumNumber).ToList();
            if (objects.Count == 0 || objects.Count < minimumNumber)
            {
                result = objects.Count == 0 && acceptNothing ? Result.Nothing : Result.Cancel;
                return result == Result.Nothing ? GetResult.Nothing : GetResult.Cancel;
            }
            picked = objects.Select(o => new ObjRef(o)).ToArray();
            result = Result.Success;
            return GetResult.Object;
        }

        bool Accepts(ObjectType type)
        {
            // An extrusion counts as a surface or a brep.
            if (type == ObjectType.Extrusion) return (GeometryFilter & (ObjectType.Extrusion | ObjectType.Surface | ObjectType.Brep)) != 0;
            return (GeometryFilter & type) != 0;
        }
    }
}
