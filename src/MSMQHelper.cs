/*
 * Wraps one private message queue on the local machine. The constructor opens or creates the queue
 * at .\private$\<Name> and sets an XML formatter for string bodies. The other methods then send,
 * receive, purge, close or delete through that same queue object. Send stores the message ID in
 * the label and the text in the body, and Receive reads them back from those two places. Most
 * methods rethrow failures as a plain Exception that keeps only the original message.
 */
using System;
using System.Messaging;

namespace dalveLix.CommonLibs
{
    /// <summary>
    /// 消息队列操作类
    /// </summary>
    public class MSMQHelper
    {
        private string msmqName = string.Empty;
        private string msmqPath = string.Empty;
        private MessageQueue msgQueue = null;
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="Name"></param>
        public MSMQHelper(string Name)
        {
            try
            {
                msmqName = Name;
                msmqPath = @".\private$\" + msmqName;
                //创建消息队列
                if (MessageQueue.Exists(msmqPath))
                {
                    msgQueue = new MessageQueue(msmqPath);
                }
                else
                {
                    msgQueue = MessageQueue.Create(msmqPath);
                }
                msgQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="MessageID">消息ID</param>
        /// <param name="MsgString">消息数据</param>
        public void Send(string MessageID, string MsgString)
        {
            try
            {
                msgQueue.Send(MsgString, MessageID);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 接收消息
        /// </summary>
        /// <param name="TimeOut">超时时间，单位为毫秒</param>
        /// <param name="MessageID">消息ID</param>
        /// <param name="MsgString">消息数据</param>
        public void Receive(long TimeOut, out string MessageID, out string MsgString)
        {
            try
            {
                MessageID = string.Empty;
                MsgString = string.Empty;
                // Converts milliseconds to ticks: 5000 ms gives 5000 × 10000 = 50,000,000 ticks,
                // i.e. five seconds, the longest the receive waits.
                TimeSpan ts = new TimeSpan(TimeOut * TimeSpan.TicksPerMillisecond);
                Message msg = null;
                try
                {
                    // Any failure here is swallowed, including the exception raised when the
                    // timeout passes with no message, so the caller gets two empty strings instead
                    // of an error.
                    msg = msgQueue.Receive(ts);
                }
                catch (Exception) { };
                if (msg != null)
                {
                    MessageID = msg.Label;
                    MsgString = msg.Body.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("接收消息失败:" + ex.Message);
            }
        }
        /// <summary>
        /// 清除消息队列的内容
        /// </summary>
        public void Clear()
        {
            try
            {
                msgQueue.Purge();
            }
            catch (Exception ex)
            {
                throw new Exception("清除消息队列失败:" + ex.Message);
            }
        }
        /// <summary>
        /// 关闭消息队列
        /// </summary>
        public void Close()
        {
            msgQueue.Close();
        }
        /// <summary>
        /// 删除消息队列
        /// </summary>
        public void Delete()
        {
            // Removes the whole queue at msmqPath, where Clear only empties it; a later
            // constructor call with the same name creates it again.
            MessageQueue.Delete(msmqPath);
        }
    }

}
