/*
 * Loads a log metadata XML file and answers questions about it by XPath: which log kinds and
 * versions it declares, which byte order a version uses, and which commands sit under a version's
 * Dequeue node. ReadLogMeta turns each child element of that Dequeue node into a command and
 * pushes it to the single subscriber of OnCommandCreatedHandler. That subscriber must be attached
 * before ReadLogMeta is called, or the commands are built and dropped.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.IO;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class LogMetaHelper : ILogMetaHelper
    {
        /// <summary>
        /// The document is only read, and every method creates its own navigator from it, so calls
        /// do not share a cursor position.
        /// </summary>
        private XPathDocument m_xml;
        private OnCommandCreatedHandler m_cmdHandler;

        public LogMetaHelper(string metaFileName)
        {
            m_xml = new XPathDocument(File.OpenRead(metaFileName));
        }

        public List<LogSignature> FindAllNonBatchLogs()
        {
            return findAllLogsWithTag(LogMeta.NonBatchLog);
        }

        public List<LogSignature> FindAllBatchLogs()
        {
            return findAllLogsWithTag(LogMeta.BatchLog);
        }

        /// <summary>
        /// Reads the byteorder attribute of the Version element that owns the Dequeue node,
        /// ignoring case: "host" gives HostOrder, and "network" or a missing attribute (read as
        /// empty) gives NetworkOrder. Any other value throws NotSupportedException.
        /// </summary>
        public ByteOrder GetLogByteOrder(LogSignature signature)
        {
            XPathNavigator nav = m_xml.CreateNavigator();
            nav = nav.SelectSingleNode(signature.XPathOfDequeueNode);
            nav = nav.SelectSingleNode("..");
            string byteOrder = nav.GetAttribute("byteorder", "").ToLower();
            if (byteOrder.Equals("host"))
                return ByteOrder.HostOrder;
            if (byteOrder.Equals("network") || byteOrder.Length==0)
                return ByteOrder.NetworkOrder;
            throw new NotSupportedException("Unknow byteorder: '" + byteOrder + ". Only accept 'host' or 'network'.");
        }

        private List<LogSignature> findAllLogsWithTag(string tag)
        {
            List<LogSignature> result = new List<LogSignature>();
            XPathNavigator nav = m_xml.CreateNavigator();
            // For tag "BatchLog" this selects every Version element under a BatchLog element
            // anywhere in the document. Each match yields one signature, built from the parent's
            // name and msgID attributes and the Version's own major and minor attributes.
            XPathNodeIterator iterator = nav.Select(string.Format("//{0}/Version",tag));
            while (iterator.MoveNext())
            {
                nav = iterator.Current;
                XPathNavigator logTypeNav = nav.SelectSingleNode("parent::node()");//logTypeNav : BatchLog / NonBatchLog
                string recStoreName = logTypeNav.GetAttribute("name","");
                // int.Parse throws FormatException when msgID is missing or not an integer, which
                // aborts the whole listing.
                int msgID = int.Parse(logTypeNav.GetAttribute("msgID",""));

                string major = nav.GetAttribute(LogMeta.LogVersion_Major,"");
                string minor = nav.GetAttribute(LogMeta.LogVersion_Minor,"");

                result.Add(new LogSignature(tag, msgID, major, minor, recStoreName));
            }
            return result;
        }

        /// <summary>
        /// Accepts only one subscriber. A second add throws ArgumentException until the first
        /// subscriber is removed.
        /// </summary>
        public event OnCommandCreatedHandler OnCommandCreatedHandler
        {
            add
            { 
                if (m_cmdHandler==null)
                    m_cmdHandler += value;
                else
                    throw new ArgumentException("Only one event receiver is allowed");
            }
            
            remove
            { 
                m_cmdHandler -= value;
            }
        }

        /// <summary>
        /// Locates the Dequeue node through the signature's XPath and throws ArgumentNullException
        /// when either the signature or the node is missing. Batch logs require state to be an
        /// IDataTableFactory, which is shared by every command they create; non-batch logs ignore
        /// state.
        /// </summary>
        public void ReadLogMeta(LogSignature logSignature,object state)
        {
            if (logSignature==null)
                throw new ArgumentNullException();
            
            XPathNavigator doc = m_xml.CreateNavigator();
            XPathNavigator handlers = doc.SelectSingleNode(logSignature.XPathOfDequeueNode);
            if (handlers==null)
                throw new ArgumentNullException();
            
            switch(logSignature.LogType)
            {
                case LogType.BatchLog:
                    if (state==null)
                        throw new ArgumentNullException();
                    
                    createBatchCommanders(handlers,(IDataTableFactory)state);
                    break;
                
                case LogType.NonBatchLog:
                    createNonBatchCommanders(handlers);
                    break;

                default:
                    throw new NotSupportedException("Unsupported Log type = " + logSignature.LogType.ToString());
            }
        }

        private void createNonBatchCommanders(XPathNavigator handlerXPN)
        {
            // Each child element, in document order, becomes one action and is handed to
            // OnCommandCreated before the next one is built.
            XPathNodeIterator it = handlerXPN.SelectChildren(XPathNodeType.Element);
            if (it == null)
            {
                throw new FormatException(it.Current.OuterXml + " has no value defined.");
            }
            while (it.MoveNext())
            {
                XPathNavigator nav = it.Current;
                OnCommandCreated(InsertAction.ActionFactory.Create(nav));
            }
        }

       private void createBatchCommanders(XPathNavigator batchNode, IDataTableFactory tableFactory)
       {
           XPathNodeIterator it = batchNode.SelectChildren(XPathNodeType.Element);
           if (it == null)
           {
               throw new FormatException(it.Current.OuterXml + " has no value defined.");
           }
           while (it.MoveNext())
           {
               XPathNavigator nav = it.Current;
               OnCommandCreated(CommanderFactory.CreateCommand(nav, tableFactory));
           }
       }

        /// <summary>
        /// Calls the subscriber synchronously and does nothing when none is attached.
        /// </summary>
        public void OnCommandCreated(ICommand cmd)
        {
            if (m_cmdHandler != null)
                m_cmdHandler(cmd);
        }
    }
}
