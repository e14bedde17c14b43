// Replacement for Farseer's DebugViewXNA, written for Final Days from the game's calls: draws the
// world's shapes, joints and contacts as coloured lines with a BasicEffect.
using System;
using System.Collections.Generic;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace FarseerPhysics.DebugView
{
    [Flags]
    public enum DebugViewFlags
    {
        None = 0,
        Shape = 1 << 0,
        Joint = 1 << 1,
        ContactPoints = 1 << 2,
        ContactNormals = 1 << 3,
    }

    public class DebugViewXNA : IDisposable
    {
        private const int CircleSegments = 16;

        private readonly List<VertexPositionColor> _lines = new List<VertexPositionColor>();
        private GraphicsDevice _device;
        private BasicEffect _effect;

        public DebugViewXNA(World world)
        {
            World = world;
        }

        public World World { get; }

        public DebugViewFlags Flags { get; set; } = DebugViewFlags.Shape;

        public Color DefaultShapeColor = new Color(0.9f, 0.7f, 0.7f);
        public Color SleepingShapeColor = new Color(0.6f, 0.6f, 0.6f);
        public Color StaticShapeColor = new Color(0.5f, 0.9f, 0.5f);
        public Color DisabledShapeColor = new Color(0.5f, 0.5f, 0.3f);
        public Color SensorShapeColor = new Color(0.4f, 0.6f, 0.9f);
        public Color JointColor = new Color(0.5f, 0.8f, 0.8f);
        public Color ContactColor = new Color(1f, 0.2f, 0.2f);

        public void LoadContent(GraphicsDevice device, ContentManager content)
        {
            _device = device;
            _effect = new BasicEffect(device) { VertexColorEnabled = true, TextureEnabled = false, LightingEnabled = false };
        }

        public void RenderDebugData(ref Matrix projection, ref Matrix view)
        {
            if (_effect == null)
                return;

            _lines.Clear();
            if ((Flags & DebugViewFlags.Shape) != 0)
                AddShapes();
            if ((Flags & DebugViewFlags.Joint) != 0)
                foreach (var joint in World.JointList)
                    AddJoint(joint);
            if ((Flags & (DebugViewFlags.ContactPoints | DebugViewFlags.ContactNormals)) != 0)
                foreach (var contact in World.ContactList)
                    AddContact(contact);

            if (_lines.Count < 2)
                return;

            _effect.Projection = projection;
            _effect.View = view;
            _effect.World = Matrix.Identity;
            var vertices = _lines.ToArray();
            foreach (var pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawUserPrimitives(PrimitiveType.LineList, vertices, 0, vertices.Length / 2);
            }
        }

        private void AddShapes()
        {
            foreach (var body in World.BodyList)
            {
                body.GetTransform(out Transform xf);
                foreach (var fixture in body.FixtureList)
                {
                    Color color = !body.Enabled ? DisabledShapeColor
                        : fixture.IsSensor ? SensorShapeColor
                        : body.BodyType == BodyType.Static ? StaticShapeColor
                        : !body.Awake ? SleepingShapeColor
                        : DefaultShapeColor;
                    AddShape(fixture.Shape, ref xf, color);
                }
            }
        }

        private void AddShape(Shape shape, ref Transform xf, Color color)
        {
            switch (shape)
            {
                case CircleShape circle:
                {
                    Vector2 center = xf.Apply(circle.Position);
                    Vector2 previous = center + new Vector2(circle.Radius, 0);
                    for (int i = 1; i <= CircleSegments; i++)
                    {
                        float angle = MathHelper.TwoPi * i / CircleSegments;
                        Vector2 next = center + circle.Radius * new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                        AddLine(previous, next, color);
                        previous = next;
                    }
                    // A radius line shows the body's rotation.
                    AddLine(center, center + xf.Rotate(new Vector2(circle.Radius, 0)), color);
                    break;
                }
                case PolygonShape polygon:
                {
                    var vertices = polygon.Vertices;
                    for (int i = 0; i < vertices.Count; i++)
                        AddLine(xf.Apply(vertices[i]), xf.Apply(vertices[(i + 1) % vertices.Count]), color);
                    break;
                }
            }
        }

        private void AddJoint(Joint joint)
        {
            Vector2 anchorA = joint.WorldAnchorA, anchorB = joint.WorldAnchorB;
            AddLine(joint.BodyA.Position, anchorA, JointColor);
            AddLine(anchorA, anchorB, JointColor);
            AddLine(joint.BodyB.Position, anchorB, JointColor);
        }

        private void AddContact(Contact contact)
        {
            if (!contact.IsTouching)
                return;
            contact.GetWorldManifold(out Vector2 normal, out FixedArray2<Vector2> points);
            for (int i = 0; i < contact.PointCount; i++)
            {
                Vector2 point = points[i];
                if ((Flags & DebugViewFlags.ContactPoints) != 0)
                {
                    const float size = 0.05f;
                    AddLine(point - new Vector2(size, size), point + new Vector2(size, size), ContactColor);
                    AddLine(point - new Vector2(size, -size), point + new Vector2(size, -size), ContactColor);
                }
                if ((Flags & DebugViewFlags.ContactNormals) != 0)
                    AddLine(point, point + 0.3f * normal, ContactColor);
            }
        }

        private void AddLine(Vector2 start, Vector2 end, Color color)
        {
            _lines.Add(new VertexPositionColor(new Vector3(start, 0), color));
            _lines.Add(new VertexPositionColor(new Vector3(end, 0), color));
        }

        public void Dispose()
        {
            _effect?.Dispose();
            _effect = null;
        }
    }
}
