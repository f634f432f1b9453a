/*
 * Represents a nozzle drawn on an equipment item in a P&ID, and ties that equipment to its inlet
 * and outlet streams. LoadXml reads the position, icon, labels and connection points, and adds
 * inlet and outlet names to the equipment passed in. ConvertFromPFD builds the nozzle from a
 * flowsheet port and fills the owner's lists from the port's streams. SetCoordinate fixes a world
 * position once; UpdateCoordinate maps it back to display coordinates. Change places the nozzle
 * relative to its owner, and GenXml, GenXaml and SaveISO write it out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Globalization;
using System.IO;

namespace pfslib
{
	// used in Attachment
	public class Nozzle : PIDBlock
	{
		Equipment _owner;
		public Nozzle(PID parent, Equipment owner) : base(parent)
		{
			_owner = owner;
		}
		public string ID{ 
			get{ return _common.ID; } 
			set{ _common.ID = value; }
		}
		public string Tag{
			get{ return _common.Tag; }
			set{ _common.Tag = value; }
		}
        public Equipment Owner { get { return _owner; } }
		public void LoadXml(XmlNode root, Equipment equipment)
		{
			// Names go to the equipment argument here, which need not be the owner given to the
			// constructor.
			_common.LoadXml(root);

			foreach(XmlNode node in root.ChildNodes)
			{
				switch(node.Name)
				{
				case "Position":
					_x = double.Parse(node.Attributes["x"].Value,
								NumberFormatInfo.InvariantInfo);
					_y = double.Parse(node.Attributes["y"].Value,
								NumberFormatInfo.InvariantInfo);
					_angle = 0;
					break;

				case "Icon":
					_icon = new Icon(node, 0, 0);
					break;

				case "Label":
					{
						Label label = new Label();
						label.LoadXml(node);
						_labels.Add(label);
					}
					break;

				case "Inlet":
					equipment._inlets.Add(
						node.Attributes["name"].Value);
					break;
				case "Outlet":
					equipment._outlets.Add(
						node.Attributes["name"].Value);
					break;
				case "ConnectionPoints":
					LoadConnectionPoints(node, true);
					break;
				}
			}

			// The icon is placed only after every child is read, because Position may follow Icon.
			if(_icon!=null)
			{
				_icon.SetPosition(_x, _y, 0);
			}
		}
		public void ConvertFromPFD(Port port, Pfsenv env)
		{
			_common.Tag = port.IconPortName;
            _common.ID = _common.Tag;

            port.GetLocation(out float vx, out float vy, false);
			env.WcToDvc(vx, vy, out _x, out _y);	// virtual -> display

			double angle = 0;

			// The port side gives the connection angle: 'l' gives 180, 'r' 0, 'u' -90 and 'd' 90;
			// any other value keeps 0.
			if(port.Attrib=='l')
				angle = 180;
			else if(port.Attrib=='r')
				angle = 0;
			else if(port.Attrib=='u')
				angle = -90;
			else if(port.Attrib=='d')
				angle = 90;

			PIDPort cp = new PIDPort(this);
			cp.SetPosition(0, 0, angle, false);
			_connectionpoints.Add(cp);
			// The same port object fills slots 0 and 1, so GetConnectAngle's index 1 is valid
			// here.
			_connectionpoints.Add(cp);

			int iotype = port.IOtype;
			foreach(StrConn sc in port.m_connections)
			{
				// An IOtype of 0 files every connected stream ID as an inlet of the owner; any
				// other value files them as outlets.
				if(iotype==0)
				{
					_owner._inlets.Add(sc.Stream.GetID());
				}
				else
				{
					_owner._outlets.Add(sc.Stream.GetID());
				}
			}
        }
		public double GetConnectAngle()
		{
			// Needs at least two connection points, which ConvertFromPFD and Change both create.
			return _connectionpoints[1].Angle;
		}
        bool _worldcoordinateset = false;
        public void SetCoordinate(Pfsenv env)
		{
			// Only the first call records the world point; later calls leave m_bx and m_by
			// unchanged even if _x and _y have moved.
			if(!_worldcoordinateset)
			{
				env.DvcToWc(_x, _y, out double wx, out double wy);

                m_bx[0] = (float)wx;
                m_by[0] = (float)wy;

                _worldcoordinateset=true;
			}
		}

		public override void UpdateCoordinate(Flowsheet flowsheet)
		{
			flowsheet.Env.WcToDvc(m_bx[0], m_by[0], out double x, out double y);
			
			_x = x;
			_y = y;

			if(_icon!=null)
				_icon.SetPosition(_x, _y, _iconref==""? 0 : _angle);

			foreach(Label label in _labels)
			{
				label.UpdateCoordinate(flowsheet);
			}
		}

		public override void GenXml(XmlDocument doc, XmlNode rootNode)
		{
			XmlElement root = doc.CreateElement("Nozzle");
			base.GenXml(doc, root);

			rootNode.AppendChild(root);
		}

		public void GenXaml(Pfsenv env, StreamWriter writer)
		{
            if (_icon == null)
            {
                return;
            }

            writer.WriteLine("<yy:Nozzle ID=\"" + _common.Tag + "\">");
			base.GenXaml2(env, writer, 0, false, false, true);
            writer.WriteLine("</yy:Nozzle>");
        }

        public void SaveISO(XmlDocument doc, XmlNode root)
        {
            XmlElement element = AddElement(doc, "Nozzle", root, false);
            SaveISOCommon(doc, element);
        }
        public void Move(int dx, int dy)
        {
			_x += dx;
			_y += dy;
			if(_icon!=null)
			{
				_icon.SetPosition(_x, _y, 0);
			}
        }
 		public void Change(double x, double y, double angle, bool convcoord)
		{
			float vx, vy;
			if(convcoord)
			{
				// The y value is negated before and after ConvCoord.
				Owner.ConvCoord((float)x, (float)(-y), out vx, out vy, false, false);
                vy = -vy;
			}
			else
			{
				vx = (float)x;
				vy = (float)y;
			}

			Owner.GetPosition(out double x0, out double y0);
			// The offset is scaled by the absolute owner scale, so a mirrored owner does not flip
			// the sign.
			_x = x0 + vx*Math.Abs(Owner.ScaleX);
			_y = y0 + vy*Math.Abs(Owner.ScaleY);

			// The first call adds two ports with the angle; later calls only re-angle the existing
			// ones.
			if(_connectionpoints.Count==0)
			{
				PIDPort cp = new PIDPort(this);
				cp.SetPosition(0, 0, angle, false);
				_connectionpoints.Add(cp);
				cp = new PIDPort(this);
				cp.SetPosition(0, 0, angle, false);
				AddConnectionPoint(cp);
			}
			else
			{
				foreach(PIDPort cp in _connectionpoints)
				{
					cp.SetPosition(0, 0, angle, false);
				}
			}
		}
		public override void GetSize(Pfsenv env, ref double minx, ref double miny,
										 ref double maxx, ref double maxy)
		{
			// Bounds grow only when env is given, to cover the world point and every label.
			if(env!=null)
			{
				if(m_bx[0]<minx) minx = m_bx[0];
				if(m_bx[0]>maxx) maxx = m_bx[0];
				if(m_by[0]<miny) miny = m_by[0];
				if(m_by[0]>maxy) maxy = m_by[0];
				foreach(Label label in _labels)
				{
					label.GetSize(env, ref minx, ref miny, ref maxx, ref maxy);
				}
			}
		}
	}
}
