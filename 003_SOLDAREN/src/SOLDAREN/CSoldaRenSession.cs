using CHILKATMAILLib2;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using MqCenCore;
using MqCenX20;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;

namespace SoldaRen
{
	/// <summary>
	/// Runs the mail polling cycle: open a census session and mail manager, process every project's
	/// enabled integrations, tear both down, then sleep. Every few passes it also runs the
	/// integrity check.
	/// </summary>
	public class CSoldaRenSession
	{
		ChilkatMailMan2 chilkatMailManager;
		TimeSpan serviceFrequency;
		IMqCenApp cenApp;
		IMqServiceThread objParentThread = null;
		int intIntegritySleepCounter = 0;
		int _mailIntegrityInterval = 0;
		bool _useTidyDLL = false;

		MqCensusSessionCore _session;

		public CSoldaRenSession()
		{
			// InitializeCensus replaces this default with PopServiceInterval when that setting is
			// positive.
			serviceFrequency = new TimeSpan(0, 2, 0);  //'2 Minutes by default
		}

		public IMqServiceThread ParentThread
		{
			get { return objParentThread; }
			set { objParentThread = value; }
		}

		public void StartMailIntegration()
		{
			try
			{
				// Precondition: ParentThread must be set first. Both calls catch their own
				// exceptions, so the loop normally ends only when Running turns false.
				while (objParentThread.Running)
				{
					ProcessMailForAllProjects();
					HandleSleepForService();
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		public void StartMailIntegrityCheck()
		{
			try
			{
				VerifyMailIntegrityForAllProjects();
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void VerifyMailIntegrityForAllProjects()
		{
			bool blnPerformIntegrityCheck;
			string strPerformIntegrityCheck;

			try
			{
                // Only passed to satisfy InitializeCensus's ref parameter, which the method
                // ignores.
                String strUnused = string.Empty;

				// The single & evaluates both initialisers even when the first fails, so the
				// census session and the mail manager are always both attempted. The two teardown
				// calls below run either way.
				if (InitializeCensus(ref strUnused) & InitializeChilkatManager())
				{
					foreach (VNProject pro in this._session.Projects)
					{
						pro.Open();
						if (pro.SupportsFeature(VNProject.ProjectFeature.MailIntegration))
						{
							strPerformIntegrityCheck = this._session.Settings.GetPropertyValue(ConfigurationItemManager.Property.VerifyMailIntegrity, pro);
							// Empty setting means the check runs. Otherwise the text is read as an
							// integer and then as a boolean: "0" turns the check off, "1" or "7"
							// turns it on, and non-numeric text falls back to on.
							if (Strings.Len(strPerformIntegrityCheck) == 0)
							{
								blnPerformIntegrityCheck = true;
							}
							else
							{
								try
								{
									blnPerformIntegrityCheck = System.Convert.ToBoolean(Convert.ToInt32(strPerformIntegrityCheck));
								}
								catch (System.Exception e)
								{
									blnPerformIntegrityCheck = true;
								}
							}

							if (blnPerformIntegrityCheck)
							{
								VerifyMailIntegrityOfIntegrationsForProject(this._session, pro);
							}
						}
					}
				}
				UnInitializeCensus();
				UnInitializeChilkatManager();
				GC.Collect(); //'Clear memory - this call is needed as the Chilkat components leak like a sieve!

			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void VerifyMailIntegrityOfIntegrationsForProject(MqCensusSessionCore session, VNProject project)
		{
			try
			{
				IMqMailIntegrationCollection integrations = null;

				integrations = new MqMailIntegrationManager(session, project).GetMailIntegrations();

				var integrationKeys = integrations.Keys; // DO NOT combine this line with the next (explicit array cast keys.ToArray() ) because then
				// our service will fail at this point with a 'Could not cast' error.
				foreach (var oKey in (Array)integrationKeys)
				{
					try
					{
						// Each integration has its own try, so one failing integration does not
						// stop the rest.
						var integration = integrations.GetItem(Conversions.ToInteger(oKey));
						if (integration.Enabled)
						{
							VerifyMailIntegrityOfIntegration(integration, project);
						}
					}
					catch (System.Exception ex)
					{
						MqEventLog.LogError(ex);
					}
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void VerifyMailIntegrityOfIntegration(IMqMailIntegration integration, VNProject project)
		{
			try
			{
				// Checked per integration so a stop request ends the pass early.
				if (!objParentThread.Running)
				{
					return;
				}

				MqEventLog.LogWarning($"Running E-mail Integrity Verification process against e-mail [{integration.EMailAddress}], which is part of project [{project.Name}].", MqEventLog.EventLogLevel.Verbose);

				int l_lngNumberOfMsgsInInbox;
				MqMessageReader reader = new MqMessageReader();
				ChilkatEmail2 l_mailReference;
				IMqMailIntegritySettings l_objMailIntegritySettings;
		        ArrayList l_colMailStillInInbox;
                bool l_blnEndBundleProcess = false;
				DateTime l_dateUTCSingleEmail = default(DateTime);
				string tempLastUIDProcessed = string.Empty;
				DateTime tempLastDateProcessed;
				string aUIDString;
				string l_strProgress = string.Empty;
				string l_strBundleSize = string.Empty;

				l_objMailIntegritySettings = new MqMailIntegritySettings();


				l_strProgress = l_strProgress + "=== VerifyMailIntegrityOfIntegration ===" + Environment.NewLine;

				// Get the number of days of e-mail integrity we need to worry about...
				int l_lngMemory;
				// A memory of zero or less falls back to 5 days. With 5, the cutoff is now (UTC)
				// minus 5 days, and recently-seen rows older than that are deleted first.
				if (integration.IntegrityMemory > 0)
				{
					l_lngMemory = integration.IntegrityMemory;  //Use the memory setting from the integration
				}
				else
				{
					l_lngMemory = 5; //Loaded in MqMailIntegration by default.
				}
				l_strProgress = l_strProgress + "Memory (days): " + l_lngMemory.ToString() + Environment.NewLine;

				// We want to run special considerations for dates prior to the "cutoff date" (today - 'MEMORY_LIMIT' days)
				DateTime cutOffDate =System.DateTime.UtcNow.AddDays(0-l_lngMemory);

				// Delete recently seen remnants that are older than (today - MEMORY_LIMIT)
				integration.DeleteRecentlySeen(cutOffDate);

				// Call a function to get the oldest MqRecentlySeenEmail that we are currently
				// watching for this integration, which is out of that scope.
				DateTime l_oldestRecentEmailDate = integration.GetOldestRecentlySeenEmailDate(cutOffDate);

				l_strProgress = l_strProgress + "Treshold Date: " + cutOffDate.ToString() + Environment.NewLine
							  + "Oldest Recent E-mail Date: " + l_oldestRecentEmailDate.ToString() + Environment.NewLine;

				// If we get a "valid" date back from this function, we need to find mail from that date on, and process it as
				// if it had just come in, to make sure that we are processing them against the appropriate memory requirements of TODAY.
				if (DateTime.Compare(l_oldestRecentEmailDate, DateTime.MinValue) != 0)
				{
					l_strProgress = l_strProgress + "Oldest Recent E-mail has a valid date." + Environment.NewLine;

					reader.ConfigureMailManager(ref chilkatMailManager, integration, project, _session);

					// The inbox count is taken once and used as the upper bound for the whole run.
					l_lngNumberOfMsgsInInbox = reader.GetTotalMessagesInMailbox(chilkatMailManager, integration);

                    if (l_lngNumberOfMsgsInInbox > 0)
					{
						// Bundle size rules: empty means 100, and text that is not an integer, or
						// a value of zero or less, also means 100. For example "250" gives 250,
						// while "abc" and "-5" give 100.
						l_strBundleSize = new ConfigurationItemManager().GetPropertyValue(ConfigurationItemManager.Property.MailIntegrityBundleSize, project);
						int l_lngBundleSize;
						if (Strings.Len(l_strBundleSize) == 0)
						{
							l_lngBundleSize = 100;
						}
						else
						{
							try
							{
								l_lngBundleSize = Convert.ToInt32(l_strBundleSize);
							}
							catch (System.Exception e)
							{
								l_lngBundleSize = -1;
							}

							if (l_lngBundleSize <= 0)
							{
								l_lngBundleSize = 100;
							}
						}

                        int i;
						i = 1;

						while (!l_blnEndBundleProcess)
						{
							// i counts messages logged so far, starting at 1. More logged messages
							// than the inbox held at the start means the bundles are overlapping,
							// so the process stops rather than looping.
							if (i > l_lngNumberOfMsgsInInbox)
							{
								MqEventLog.LogError("The number of e-mails processed exceeded the total messages available in the inbox. This doesn't make sense - Integrity process terminated.", MqEventLog.EventLogLevel.Verbose);
								l_blnEndBundleProcess = true;
								break;
							}
							l_strProgress = l_strProgress + Environment.NewLine + "Grabbing a bundle..." + Environment.NewLine;
							// Snapshot the settings before GetMessages updates them through the
							// ref parameter. The no-progress test below compares against these
							// copies.
							tempLastDateProcessed = l_objMailIntegritySettings.LastDateProcessed;
							tempLastUIDProcessed = l_objMailIntegritySettings.LastUIDProcessed;

							//At the end of this function, we will have a bundle that is 'l_lngBundleSize' long AND ALSO need to ensure that the
							//12 hours past EndDate are also processed.  Also 'l_objMailIntegritySettings' is a REFERENCE TYPE!  (we are modifying
							//the contents inside of a function again... try to avoid doing so...)
							l_colMailStillInInbox = reader.GetMessages(chilkatMailManager, integration, project, _session, l_lngBundleSize, ref l_oldestRecentEmailDate, l_lngNumberOfMsgsInInbox, ref l_objMailIntegritySettings);

							if (!objParentThread.Running)
							{
								MqEventLog.LogWarning("Failed to process message bundle because the MailIntegrity engine was not running. (VerifyMailIntegrityOfIntegration)", MqEventLog.EventLogLevel.Verbose);
								break;
							}

							if (l_colMailStillInInbox.Count > 0)
							{
								l_strProgress = l_strProgress + "We have '" + l_colMailStillInInbox.Count.ToString() + "' messages to process in this bundle." + Environment.NewLine + Environment.NewLine;

								foreach (string aUID in l_colMailStillInInbox)
								{
									aUIDString = Conversions.ToString(aUID);

									if (!objParentThread.Running)
									{
										MqEventLog.LogWarning("Failed to process message because the MailIntegrity engine was not running. (VerifyMailIntegrityOfIntegration)", MqEventLog.EventLogLevel.Verbose);
										// Returning here skips the progress log at the end, unlike
										// the break on the bundle-level check, which still logs
										// it.
										return;
									}

									// FetchSingleHeaderByUidl :     Fetches a single email header as specified by the unique message ID, which is not sequential number.
									l_mailReference = chilkatMailManager.FetchSingleHeaderByUidl(0, aUIDString);

									// When no usable received date is in the header, the message's
									// own date is used. Both paths overwrite the variable, so no
									// date from an earlier message carries over.
									if (basMailHeaderUtils.GetReceivedDateUTC(l_mailReference, ref l_dateUTCSingleEmail) == false)
									{
										l_dateUTCSingleEmail = l_mailReference.EmailDate;
									}

									// Mail at or after the integration timestamp is handled by
									// ProcessIntegration's normal path. Reaching one ends this
									// foreach and, through the flag, the outer while as well.
									if (DateTime.Compare(l_dateUTCSingleEmail, integration.TimeStamp) >= 0)
									{
										l_strProgress = l_strProgress + "Failed to process message with UIDL " + l_mailReference.uidl + " because the date of the email (" + l_dateUTCSingleEmail.ToString() + ") is >= the integration timestamp (" + integration.TimeStamp.ToString() + ")." + Environment.NewLine;
										l_blnEndBundleProcess = true;
										break;
									}

									l_strProgress = l_strProgress + "Logging message #" + i.ToString() + " as unprocessed." + Environment.NewLine;
									l_strProgress = l_strProgress + "Message Date: " + l_dateUTCSingleEmail.ToString() + Environment.NewLine;
									l_strProgress = l_strProgress + "Message UIDL: " + l_mailReference.uidl + Environment.NewLine + Environment.NewLine;
									// Logged as recently seen but not processed.
									// ProcessIntegration later picks such messages up through
									// GetUnprocessedEmails.
									integration.LogEmailAsRecentlySeen(l_dateUTCSingleEmail, aUID, false);
									i = i + 1;
								}
							}
							else
							{
								l_strProgress = l_strProgress + "No messages to process in this bundle. " + Environment.NewLine;
								l_blnEndBundleProcess = true;
							}

							// Examine the termination condition for the 'while' loop, make sure we didn't go PAST the integration end date
							// without grabbing an "new executable iteration" (IE, found the next message in e-mail and so on.)
							if (DateTime.Compare(l_oldestRecentEmailDate, integration.TimeStamp) >= 0)
							{
								l_blnEndBundleProcess = true;
							}
							else if (DateTime.Compare(tempLastDateProcessed, l_oldestRecentEmailDate) == 0 & string.Compare(tempLastUIDProcessed, l_objMailIntegritySettings.LastUIDProcessed, false) == 0)
							{
								//No progress made -- last UID and last date processed are same as the dates up top...
								MqEventLog.LogWarning("Mail Integrity stopped processing because it encountered the same e-mail twice. (UID:" + tempLastUIDProcessed + ", Date:" + tempLastDateProcessed.ToString(), MqEventLog.EventLogLevel.Verbose);
								l_blnEndBundleProcess = true;
							}
						}
					}
					else
					{
						l_strProgress = l_strProgress + "The mailbox was empty, could not proceed." + Environment.NewLine;
					}
				}
				else
				{
					//Do nothing, termination condition was met -- oldest recent email date is INVALID which means
					// the RecentlySeenEmails table has no more unprocessed mail for this particular integration.
					l_strProgress = l_strProgress + "Oldest Recent E-mail has an INVALID date. Abort." + Environment.NewLine;
					l_strProgress = l_strProgress + "This is usually because the recent e-mail table has no records for the integration." + Environment.NewLine;
				}

				// The whole run is written as a single log entry.
				MqEventLog.LogInformation(l_strProgress);
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void ProcessIntegration(IMqMailIntegration integration, VNProject project)
		{
			try
			{
				if (!objParentThread.Running)
				{
					return;
				}

				MqEventLog.LogWarning("Running E-mail Integration process against e-mail [" + integration.EMailAddress + "], which is part of project [" + project.Name + "].", MqEventLog.EventLogLevel.Informational);

				// Retrieve array of messages to process...
				MqMessageReader reader = new MqMessageReader();
				var newMessageList = reader.GetMessages(chilkatMailManager, integration, project, _session);

				MqEventLog.LogInformation("Processing Integration: " + integration.Name + Environment.NewLine + "Found " + newMessageList.Count.ToString() + " new e-mail(s) to process", MqEventLog.EventLogLevel.Informational);

				int counter = 1;

				// New mail is processed first, with the timestamp check and recent-activity
				// logging on. Leftovers flagged by the integrity process follow with both off,
				// because they are older than the timestamp by design.
				foreach (string aUID in newMessageList)
				{
					MqEventLog.LogInformation("Processing message " + counter.ToString() + " of " + newMessageList.Count.ToString() + " with UID '" + aUID + "'. (ProcessIntegration - Integrating new e-mails)", MqEventLog.EventLogLevel.Informational);
					// Now, send them off to be processed...
					PrepareEmailAndProcess(project.MqProject, integration, aUID, true, true);
					counter = counter + 1;
				}

				//Process any unprocessed e-mails that may have been left over
				newMessageList = integration.GetUnprocessedEmails();
				counter = 1;

				if (newMessageList.Count > 0)
				{
					MqEventLog.LogInformation("Integrating '" + newMessageList.Count.ToString() + "' e-mail(s) that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.Informational);
					foreach (string aUID in newMessageList)
					{
						MqEventLog.LogInformation("Processing message " + counter.ToString() + " of " + newMessageList.Count.ToString() + " with UID '" + aUID + "'. (ProcessIntegration - Integrating e-mails marked as unprocessed)", MqEventLog.EventLogLevel.Informational);
						// Now, send them off to be processed... but NOT with a timestamp comparison
						// and NOT with recent activity logging
						PrepareEmailAndProcess(project.MqProject, integration, aUID, false, false);
						counter = counter + 1;
					}
				}
				else
				{
					MqEventLog.LogInformation("Did not find any e-mails that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.Acknowledge);
				}
			}
			catch (MqException ex)
			{
				MqEventLog.LogError(ex);
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}

		}

		private void PrepareEmailAndProcess(CMqProject project, IMqMailIntegration integration, string messageUID, bool blnEnableTimestampLogic, bool blnEnableRecentActivityLogging)
		{
			MqEMail l_MqMsg;
			bool l_blnAllowRules = true;
			bool blnEmailFailed = false;
			try
			{
				if (!objParentThread.Running)
				{
					MqEventLog.LogWarning("Failed to process message because the POP Engine was not running. (PrepareEmailAndProcess)", MqEventLog.EventLogLevel.Verbose);
					return;
				}

				l_MqMsg = this.ConvertToMqEMail(messageUID, project);

				if ((l_MqMsg != null))
				{
					if (blnEnableTimestampLogic) //This flag NEEDS to always be false when dealing with previously unprocessed emails no matter what.
					{
						// attempt to compare the TIMESTAMP attribute of the message and the 'time monitor has been active'
						// variable that exists at the mail integration rule level.  This will tell us IF this message is one
						// that we NEED to process (fix for SQL-0267)
						if (DateTime.Compare(l_MqMsg.MessageDate, integration.TimeStamp) >= 0)
						{
							MqEventLog.LogInformation("Message is eligible for integration - the message date '" + l_MqMsg.MessageDate.ToString("yyyy-MM-dd HH:mm:ss") + "' is newer than the integration timestamp '" + integration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + "'. (PrepareEmailAndProcess)", MqEventLog.EventLogLevel.Verbose);
							// All is well...
						}
						else
						{
							l_blnAllowRules = false;

							MqEventLog.LogWarning("Message is NOT eligible for integration - it has already been processed. (PrepareEmailAndProcess)" + Environment.NewLine +
								"Message Date: " + l_MqMsg.MessageDate.ToString() + Environment.NewLine +
								l_MqMsg.ToString(), MqEventLog.EventLogLevel.Verbose);
						}
					}

					// Strings.Len gives 0 for null as well as empty, so a missing From or a
					// message with no To addresses is rejected. The single | evaluates both sides.
					if (Strings.Len(l_MqMsg.From) == 0 | Strings.Len(l_MqMsg.Recipients) == 0)
					{
						l_blnAllowRules = false;
						MqEventLog.LogWarning("Message is NOT eligible for integration - Either the TO or the FROM is blank. (PrepareEmailAndProcess)" + Environment.NewLine + 
							"Message Date: " + l_MqMsg.MessageDate.ToString() + Environment.NewLine + 
							l_MqMsg.ToString(), MqEventLog.EventLogLevel.Verbose);
					}

					if (l_blnAllowRules)
					{
						if (!integration.ProcessMail(l_MqMsg, blnEnableTimestampLogic, blnEnableRecentActivityLogging))
						{
							blnEmailFailed = true;
						}
					}
					else
					{
						// This is for the case where the message is ineligible for rule
						// firing because it is either ineligible or has already been processed.
						blnEmailFailed = true;
					}

					//
					//------ If we don't have an email failure, we MUST MARK it as "CheckedTimeStamp".... ALWAYS ALWAYS, no matter if they have
					//------ processing rules turned on or not, we still need to mark this email as having been checked.
					if (!blnEmailFailed)
					{
						integration.MarkRecentlySeenEmailAsProcessed(messageUID, l_MqMsg.MessageDate, l_MqMsg.EmailUTCDate);
					}
				}
				else
				{
					MqEventLog.LogWarning("Message is NOT eligible for integration - The MqEmail representation of the message was null. (PrepareEmailAndProcess)", MqEventLog.EventLogLevel.Verbose);
					blnEmailFailed = true;
				}


				if (blnEmailFailed && (integration != null))
				{
					// If we failed to obtain an MqEMail object in ConvertToMqEMail()
					// we are unable to set the proper time stamp and internet (UTC) date
					if (l_MqMsg != null)
					{
						integration.MarkRecentlySeenEmailAsFailed(messageUID, l_MqMsg.MessageDate, l_MqMsg.EmailUTCDate);
					}
					else
					{
						integration.MarkRecentlySeenEmailAsFailed(messageUID);
					}
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError("Failed to process message with UID '" + messageUID + "'. (PrepareEmailAndProcess). Error: " + e.Message, MqEventLog.EventLogLevel.Verbose);
			}
		}

		/// <summary>
		/// Diagnostic only: logs suspicious bytes and never changes the body.
		/// </summary>
		private void ReportInvalidXMLCharacters(string strBody)
		{
			try
			{
				string strInvalidCharacters;
				int i;
				bool blnFoundInvalidCharacter;

				blnFoundInvalidCharacter = false;
				strInvalidCharacters = string.Empty;

				// ASCIIEncoding turns every non-ASCII character into '?', so only control bytes
				// can match below. The test flags bytes 1-8, 11, 12 and 14-31, which leaves out 0,
				// tab, line feed and carriage return.
				var strCodes = new ASCIIEncoding().GetBytes(strBody);
				// Now loop through all of the ASCII values, looking for INVALID ones...
				for (i = 0; i <= Information.UBound(strCodes, 1); i++)
				{
					if (strCodes[i] >= 1 & strCodes[i] <= 8 | strCodes[i] == 11 | strCodes[i] == 12 | strCodes[i] >= 14 & strCodes[i] <= 31)
					{
						strInvalidCharacters = strInvalidCharacters + "[" + Conversions.ToString(strCodes[Math.Max(i - 1, 0)]) + " " + Conversions.ToString(strCodes[i]) + " " + Conversions.ToString(strCodes[Math.Min(i + 1, strCodes.Length - 1)]) + "] ";
						blnFoundInvalidCharacter = true;
					}
				}

				if (blnFoundInvalidCharacter)
				{
					MqEventLog.LogInformation("Invalid characters found in message: " + strInvalidCharacters + "   (Included - the byte before, and the byte after each problematic character)", MqEventLog.EventLogLevel.Acknowledge);
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e, MqEventLog.EventLogLevel.Verbose);
			}
		}

		private MqEMail ConvertToMqEMail(string messageUID, CMqProject project)
		{
			MqEMail l_objMail = null;
			DateTime l_utcEmailDate = default(DateTime);
			// FetchEmail runs outside the try, so an exception here reaches the caller. A null
			// result is logged and gives a null return.
			ChilkatEmail2 chilkatEmail = chilkatMailManager.FetchEmail(messageUID);
			int pathLength, outlookEmbeddedEmailCount, numAttachmentsStart;
			string currentAttachmentName;
			ArrayList filesCreated = new ArrayList();
			ArrayList containedMessagesCreated = new ArrayList();

			try
			{
				if (chilkatEmail != null)
				{
					MqEMail _tempMqMsg = new MqEMail();

					String l_strMsg = "=== ConvertToMqEmail Log ===" + Environment.NewLine +
						"Message UID: " + chilkatEmail.uidl + Environment.NewLine + Environment.NewLine;

					// Prefer to use the HTML body text if available, 
					// otherwise use the plain-text body text.
					if (chilkatEmail.HasHtmlBody() != 0)
					{
						this.ReportInvalidXMLCharacters(chilkatEmail.Body);
						_tempMqMsg.BodyText = MqHtmlUtils.CleanHTML(chilkatEmail.GetHtmlBody(), _useTidyDLL);
						_tempMqMsg.HTMLBody = true;
					}
					else if (chilkatEmail.HasPlainTextBody() != 0)
					{
						this.ReportInvalidXMLCharacters(chilkatEmail.Body);
						_tempMqMsg.BodyText = chilkatEmail.Body;
					}
					else
					{
						_tempMqMsg.BodyText = string.Empty;
					}

					//The method 'IsMultipartReport' from the Chilkat class has changed. Cast result into a boolean.
					_tempMqMsg.IsMultipartReport = Convert.ToBoolean(chilkatEmail.IsMultipartReport());

					_tempMqMsg.From = chilkatEmail.From;

					// Examine the header.
					if (basMailHeaderUtils.GetReceivedDateUTC(chilkatEmail, ref l_utcEmailDate) == true)
					{
						_tempMqMsg.MessageDate = l_utcEmailDate;
						_tempMqMsg.TimeStamp = l_utcEmailDate.ToLocalTime();
						_tempMqMsg.EmailUTCDate = chilkatEmail.EmailDate;
						MqEventLog.LogInformation("UTC Date retrieved from header: " + _tempMqMsg.MessageDate.ToString() + "; Local Date retrieved from header: " + _tempMqMsg.TimeStamp.ToString() + "; UTC Date retrieved from email: " + chilkatEmail.EmailDate.ToString() + "; Local Date retrieved from email: " + chilkatEmail.LocalDate.ToString(), MqEventLog.EventLogLevel.Verbose);
					}
					else
					{
						l_strMsg = l_strMsg + "Failed to interpret the received date included in the e-mail header. Will use the received date from the e-mail object instead." + Environment.NewLine;
						_tempMqMsg.TimeStamp = chilkatEmail.LocalDate;
						_tempMqMsg.MessageDate = chilkatEmail.EmailDate;
						_tempMqMsg.EmailUTCDate = chilkatEmail.EmailDate;
						MqEventLog.LogInformation("UTC Date retrieved from email: " + _tempMqMsg.MessageDate.ToString() + "; Local Date retrieved from email: " + _tempMqMsg.TimeStamp.ToString() + "; Unable to get header from the email", MqEventLog.EventLogLevel.Verbose);
					}

					// Message Subject Assignment.
					_tempMqMsg.Subject = chilkatEmail.subject;

					// Message UID Assignment.
					_tempMqMsg.UID = chilkatEmail.uidl;

					// Recepients CSV Formulation.
					int i;
					// Only To addresses are joined, with SEMI_COLON. With no To addresses,
					// Recipients is never assigned here.
					for (i = 0; i <= chilkatEmail.NumTo - 1; i++)
					{
						if (i > 0)
						{
							_tempMqMsg.Recipients = _tempMqMsg.Recipients + basConstants.SEMI_COLON;
						}
						_tempMqMsg.Recipients = _tempMqMsg.Recipients + chilkatEmail.GetTo(i);
					}

					// CC List CSV Formulation
					for (i = 0; i <= chilkatEmail.NumCC - 1; i++)
					{
						if (i > 0)
						{
							_tempMqMsg.CC = _tempMqMsg.CC + basConstants.SEMI_COLON;
						}
						_tempMqMsg.CC = _tempMqMsg.CC + chilkatEmail.GetCC(i);
					}

					string strFullPath;

					// Prepare directory to receive attachments (attachments are unique files including embedded MIME attachments
					// in an HTML message.
					strFullPath = project.DataFilesLocation;
					strFullPath = System.IO.Path.Combine(strFullPath, basConstants.TEMP_DATA_DIR);

					if (!(System.IO.Directory.Exists(strFullPath)))
					{
						System.IO.Directory.CreateDirectory(strFullPath);
					}

					// A fresh GUID folder per message keeps equal attachment names from different
					// messages apart. DeleteTempAttachDir later removes the whole TEMP_DATA_DIR,
					// these folders included.
					strFullPath = System.IO.Path.Combine(strFullPath, Guid.NewGuid().ToString());
					if (!(System.IO.Directory.Exists(strFullPath)))
					{
						System.IO.Directory.CreateDirectory(strFullPath);
					}

					// Record the beginning path length because we need to adjust for this length later.
					pathLength = strFullPath.Length;

					// Step through each attachment in the Chilkat object and save it to disk.
					for (i = 0; i <= chilkatEmail.NumAttachments - 1; i++)
					{
						currentAttachmentName = chilkatEmail.GetAttachmentFilename(i);
						// GetFileName keeps only the last name segment, so a name carrying
						// directory parts is saved directly in strFullPath. The corrected name is
						// written back into the e-mail before saving.
						string validAttachmentName = System.IO.Path.GetFileName(MqUtils.GetValidFileName(currentAttachmentName));
						if (string.Compare(validAttachmentName, currentAttachmentName, false) != 0)
						{
							currentAttachmentName = validAttachmentName;
							chilkatEmail.SetAttachmentFilename(i, currentAttachmentName);
						}
						numAttachmentsStart = currentAttachmentName.Length;

						l_strMsg = l_strMsg +
							"Processing regular attachment '" + Conversions.ToString(i + 1) + "' of '" + Conversions.ToString(chilkatEmail.NumAttachments) + "':" + Environment.NewLine +
							"Filename:" + currentAttachmentName + " (" + Conversions.ToString(numAttachmentsStart) + " characters)" + Environment.NewLine +
							"Directory:" + strFullPath + "(" + Conversions.ToString(pathLength) + " characters)" + Environment.NewLine + Environment.NewLine;

						// The separator between folder and name is not counted. With a folder of P
						// characters, the name is cut to at most PATH_MAX_CHARACTER_LIMIT − P
						// characters.
						if ((pathLength + numAttachmentsStart) >= CenUtilsNETConstants.PATH_MAX_CHARACTER_LIMIT)
						{
							// Filename is too long and must be shortened...
							l_strMsg += "Regular attachment '" + Conversions.ToString(i + 1) + "' was in violation of the maximum path length, with '" + Conversions.ToString(pathLength + numAttachmentsStart) + "' characters." + Environment.NewLine;
							currentAttachmentName = MqUtils.ShortenFilenameToCharLimit(CenUtilsNETConstants.PATH_MAX_CHARACTER_LIMIT - pathLength, currentAttachmentName, filesCreated);
							l_strMsg = l_strMsg + "Regular attachment '" + Conversions.ToString(i + 1) + "' is being saved as '" + currentAttachmentName + "' (" + Conversions.ToString(currentAttachmentName.Length) + " characters)." + Environment.NewLine;
							chilkatEmail.SetAttachmentFilename(i, currentAttachmentName);
						}

						// A repeated name is only logged; it is not renamed here.
						if (!filesCreated.Contains(currentAttachmentName))
						{
							l_strMsg = l_strMsg + "Regular attachment '" + Conversions.ToString(i + 1) + "' with name '" + currentAttachmentName + "' marked as reserved." + Environment.NewLine;
							filesCreated.Add(currentAttachmentName);
						}
						else
						{
							l_strMsg = l_strMsg + "Regular attachment '" + Conversions.ToString(i + 1) + "' with name '" + currentAttachmentName + "' was already marked as reserved." + Environment.NewLine;
						}
					}

					// Saves under the names set with SetAttachmentFilename above.
					chilkatEmail.SaveAllAttachments(strFullPath);
					l_strMsg = l_strMsg + "ChilkatMail.SaveAllAttachments LastError property:" + chilkatEmail.LastErrorText + Environment.NewLine;

					if (chilkatEmail.NumAttachments > 0)
					{
						l_strMsg = l_strMsg + "ChilkatRead: Attachments were found and were temporarily saved to: " + strFullPath + Environment.NewLine;
					}
					else
					{
						l_strMsg = l_strMsg + "ChilkatRead: No attachments found." + Environment.NewLine;
					}

					// Prepare to iterate through the frozen attachment array from our Chilkat object.
					bool blnFirstPass;
					string currentClientFileName, currentMimeFilename;
					FileStream _fileStream;

					blnFirstPass = false;

					for (i = 0; i <= chilkatEmail.NumAttachments - 1; i++)
					{
						currentClientFileName = MqUtils.GetValidFileName(chilkatEmail.GetAttachmentFilename(i));
						// The case-insensitive compare means a name differing only in case is left
						// where it was saved. Other differences move the file to a unique
						// corrected name.
						if (string.Compare(currentClientFileName, chilkatEmail.GetAttachmentFilename(i), true) != 0)
						{
							// The file name in Chilkat has invalid characters in it, and
							// was corrected.  We should rename the file we moved to equal the corrected filename.
							currentClientFileName = MqUtils.GetUniqueFileName(System.IO.Path.Combine(strFullPath, currentClientFileName));
							System.IO.File.Move(System.IO.Path.Combine(strFullPath, chilkatEmail.GetAttachmentFilename(i)), currentClientFileName);
						}
						else
						{
							currentClientFileName = System.IO.Path.Combine(strFullPath, currentClientFileName);
						}

						l_strMsg = l_strMsg + "ConvertToMqEmail is adding '" + currentClientFileName + "' to the attachment list." + Environment.NewLine;

						_tempMqMsg.AttachmentList.Add(currentClientFileName);

						// Add to our message object
						if (blnFirstPass)
						{
							_tempMqMsg.Attachments = _tempMqMsg.Attachments + basConstants.SEMI_COLON;
						}

						_tempMqMsg.Attachments = _tempMqMsg.Attachments + currentClientFileName;
						blnFirstPass = true;
					}

					// Now delete the local copy of the attachment list, we no longer need it...
					chilkatEmail.DropAttachments();

					// Now, we handle related attachments.  These are EMBEDDED items in the original message body
					// which can be html content, or embedded images (as in content-id tags.)
					l_strMsg = l_strMsg + "Preparing to process embedded images..." + Environment.NewLine;
					for (i = 0; i <= chilkatEmail.NumRelatedItems - 1; i++)
					{
						if (!System.IO.Directory.Exists(strFullPath))
						{
							l_strMsg = l_strMsg + "Creating directory '" + strFullPath + "'." + Environment.NewLine;
							System.IO.Directory.CreateDirectory(strFullPath);
						}

						l_strMsg = l_strMsg + "Processing embedded image '" + i.ToString() + "'..." + Environment.NewLine;
						currentMimeFilename = MqUtils.GetValidFileName(chilkatEmail.GetRelatedFilename(i));

						// Create the file...
						currentMimeFilename = System.IO.Path.Combine(strFullPath, currentMimeFilename);
						currentMimeFilename = MqUtils.GetUniqueFileName(currentMimeFilename);

						if (!System.IO.File.Exists(currentMimeFilename))
						{
							// CreateNew throws if the file appeared after the Exists check; the
							// outer catch then logs and returns null.
							_fileStream = new FileStream(currentMimeFilename, FileMode.CreateNew);
							var binWriter = new BinaryWriter(_fileStream);
							try
							{
								binWriter.Write((byte[])chilkatEmail.GetRelatedData(i));
							}
							finally
							{
								binWriter.Close();
							}
							l_strMsg = l_strMsg + "(ConvertToMqEMail): " + currentMimeFilename + " created successfully" + Environment.NewLine;
						}
						else
						{
							l_strMsg = l_strMsg + "(ConvertToMqEMail): " + currentMimeFilename + " already exists" + Environment.NewLine;
						}

						l_strMsg += Environment.NewLine;

						// Points cid: references in the body at the saved local file. For example
						// "cid:img1" becomes the full path created above.
						_tempMqMsg.BodyText = _tempMqMsg.BodyText.Replace("cid:" + chilkatEmail.GetRelatedContentID(i), currentMimeFilename);
						_tempMqMsg.AttachmentList.Add(currentMimeFilename);

						// Add to our message object
						if (blnFirstPass)
						{
							_tempMqMsg.Attachments = _tempMqMsg.Attachments + basConstants.SEMI_COLON;
						}

						_tempMqMsg.Attachments = _tempMqMsg.Attachments + currentMimeFilename;
						blnFirstPass = true;
					}

					// Next, handle embedded messages: each message attached to the e-mail is saved
					// as an EML file and added to the attachment list.
					l_strMsg = l_strMsg + "Preparing to attach embedded messages as EML attachments..." + Environment.NewLine + Environment.NewLine;
					ChilkatEmail2 currentEmbeddedMail;

					for (outlookEmbeddedEmailCount = 0; outlookEmbeddedEmailCount <= chilkatEmail.NumAttachedMessages - 1; outlookEmbeddedEmailCount++)
					{
						currentEmbeddedMail = chilkatEmail.GetAttachedMessage(outlookEmbeddedEmailCount);

						// Create a new path for 'Message.Close and Save As .Msg' files.
						pathLength = strFullPath.Length;
						// Attached messages are named from their subject plus EML_EXTENSION, so
						// equal subjects map to the same name.
						currentMimeFilename = MqUtils.GetValidFileName(currentEmbeddedMail.subject).Trim() + basConstants.EML_EXTENSION;

						l_strMsg = l_strMsg +
							"Processing .Msg attachment '" + Conversions.ToString(outlookEmbeddedEmailCount + 1) + "' of '" + Conversions.ToString(chilkatEmail.NumAttachedMessages) + "':" + Environment.NewLine +
							"Filename:" + currentMimeFilename + " (" + Conversions.ToString(currentMimeFilename.Length) + " characters)" + Environment.NewLine +
							"Directory:" + strFullPath + "(" + Conversions.ToString(strFullPath.Length) + " characters)" + Environment.NewLine + Environment.NewLine;

						int currentNameLength;
						currentNameLength = currentMimeFilename.Length;

						if ((pathLength + currentNameLength) >= CenUtilsNETConstants.PATH_MAX_CHARACTER_LIMIT)
						{
							// Filename is too long and must be shortened...
							l_strMsg = l_strMsg + ".Msg attachment '" + Conversions.ToString(outlookEmbeddedEmailCount + 1) + "' was in violation of the maximum path length, with '" + Conversions.ToString(pathLength + currentNameLength) + "' characters." + Environment.NewLine;
							currentMimeFilename = MqUtils.ShortenFilenameToCharLimit(CenUtilsNETConstants.PATH_MAX_CHARACTER_LIMIT - pathLength, currentMimeFilename, containedMessagesCreated);
						}

						if (!containedMessagesCreated.Contains(currentMimeFilename))
						{
							l_strMsg = l_strMsg + ".Msg attachment '" + Conversions.ToString(outlookEmbeddedEmailCount + 1) + "' with name '" + currentMimeFilename + "' marked as reserved." + Environment.NewLine;
							containedMessagesCreated.Add(currentMimeFilename);
						}
						else
						{
							l_strMsg = l_strMsg + ".Msg attachment '" + Conversions.ToString(outlookEmbeddedEmailCount + 1) + "' with name '" + currentMimeFilename + "' was already marked as reserved." + Environment.NewLine;
						}

						currentMimeFilename = System.IO.Path.Combine(strFullPath, currentMimeFilename);
						l_strMsg = l_strMsg + ".Msg attachment '" + Conversions.ToString(outlookEmbeddedEmailCount + 1) + "' is being saved to '" + currentMimeFilename + "' (" + Conversions.ToString(currentMimeFilename.Length) + " characters)." + Environment.NewLine;

						currentEmbeddedMail.SaveEml(currentMimeFilename);
						_tempMqMsg.AttachmentList.Add(currentMimeFilename);

						// Add to our message object
						if (blnFirstPass)
						{
							_tempMqMsg.Attachments = _tempMqMsg.Attachments + basConstants.SEMI_COLON;
						}

						_tempMqMsg.Attachments = _tempMqMsg.Attachments + currentMimeFilename;
						blnFirstPass = true;
					}
					MqEventLog.LogInformation(l_strMsg, MqEventLog.EventLogLevel.Verbose);

					l_objMail = _tempMqMsg;
				}
				else
				{
					MqEventLog.LogWarning("Unable to get mail with UID " + Conversions.ToString(messageUID) + " in ConvertToMqEMail", MqEventLog.EventLogLevel.Verbose);
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(GetFormattedMessage(e, ";UID: " + Conversions.ToString(chilkatEmail.uidl) + "; Subject: " + Conversions.ToString(chilkatEmail.subject) + "; Date: " + Conversions.ToString(chilkatEmail.EmailDate) + "; From: " + Conversions.ToString(chilkatEmail.From)));

			}
			// Null when the e-mail could not be fetched or any step above threw.
			return l_objMail;
		}

		/// <summary>
		/// Joins message, extra text and stack trace with no separators, so strAddMsg should start
		/// with its own delimiter.
		/// </summary>
		private string GetFormattedMessage(System.Exception e, string strAddMsg)
		{
			var sb = new StringBuilder();
			sb.Append(e.Message);
			sb.Append(strAddMsg);
			sb.Append(e.StackTrace);
			return sb.ToString();
		}

		/// <summary>
		/// Creates a new manager on every call and returns false if creation or unlocking throws.
		/// </summary>
		public bool InitializeChilkatManager()
		{
			bool l_blnResult;
			l_blnResult = false;
			try
			{
				chilkatMailManager = new ChilkatMailMan2Class();
				chilkatMailManager.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE");
				l_blnResult = true;
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine + "Additional Info: " + e.Message);
			}

			return l_blnResult;
		}

		public void UnInitializeChilkatManager()
		{
			try
			{
				chilkatMailManager = null;
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		/// <summary>
		/// Initializes the census session
		/// </summary>
		/// <param name="strMailIntegrityInterval">Not used.</param>
		/// <returns>False if it fails.</returns>
		public bool InitializeCensus([Optional, DefaultParameterValue("")] ref string strMailIntegrityInterval)
		{
			bool bolResult = false;
			String adminUser = null;
            CMqCensusSession objCensusSession;

            XmlDocument objXMLDocument = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities named in the file.
            objXMLDocument.XmlResolver = null;

            Object localObject = new Object();
			try
			{
				objCensusSession = new CMqCensusSessionClass();

				String strFileToFind = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), basConstants.PELSAVIK_SERVICE), basConstants.CEN_SERVICE_FILE);

				if (!File.Exists(strFileToFind))
				{
					throw new Exception(string.Format("The file {0} could not be found. The session cannot be opened", strFileToFind));
				}

				objXMLDocument.Load(strFileToFind);

				String strMQPath, strAdminUser, strAdminPassword;

				XmlNamespaceManager objNamespace = new XmlNamespaceManager(objXMLDocument.NameTable);
				objNamespace.AddNamespace(basConstants.Z_NAMESPACE, basConstants.Z_NAMESPACE_VALUE);

				XmlNode objXMLSessionData = objXMLDocument.SelectSingleNode(basConstants.X_PATH_SESSION_DATA, objNamespace);
				if (objXMLSessionData == null)
				{
					throw new Exception(string.Format("Missing data or bad format in file {0}. The session cannot be opened", strFileToFind));
				}

				// A missing attribute throws here; the catch logs it and the method returns false.
				strMQPath = objXMLSessionData.Attributes[basConstants.X_SESSION_INFO].InnerText;
				strAdminUser = objXMLSessionData.Attributes[basConstants.Z_USERNAME].InnerText;
				strAdminPassword = objXMLSessionData.Attributes[basConstants.Z_PASSWORD].InnerText;

				strMQPath = MqHexDecode.Decode(strMQPath);

				MqEventLog.LogInformation("PopSession.InitializeCensus is trying to authenticate with credentials '" + strAdminUser + "//********' and path '" + strMQPath + "'.'", MqEventLog.EventLogLevel.Informational);

				// An empty password is passed on as is, without decryption.
				if (strAdminPassword.Length > 0)
				{
					strAdminPassword = MqCenUtils.Decrypt(strAdminPassword);
				}

				objCensusSession.Authenticate = true;

				cenApp = (IMqCenApp)objCensusSession;
				localObject = strMQPath;

				// The session core is built even when OpenSession returns false. The method's
				// result reports that return value.
				var sessionOpened = cenApp.OpenSession(ref strAdminUser, ref strAdminPassword, ref localObject, ref adminUser);

				_session = new MqCensusSessionCore(cenApp);
                // The service interval is in minutes, and only a positive value replaces the
                // current frequency. Because the field persists, the last positive value stays in
                // effect.
                int popServiceInterval = MqCenUtils.IfNullL(_session.Settings.GetSettingValue(ConfigurationItemManager.Setting.PopServiceInterval));
                if (popServiceInterval > 0)
                    serviceFrequency = new TimeSpan(0, popServiceInterval, 0);

				bolResult = sessionOpened;
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
			finally
			{
				localObject = null;
			}

			return bolResult;
		}

		public void UnInitializeCensus()
		{
			try
			{
				// If no session was opened, the exception is only logged.
				cenApp.CloseSession();
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void ProcessMailForAllProjects()
		{
			string unused;
			int useTidyFlag = 0;
			const bool USE_HTML_TIDY = true;
			const bool USE_SPECIAL_REGEX = false;
			try
			{
				MqEventLog.LogInformation("SoldaRenSession.ProcessMailForAllProjects, Process all projects ", MqEventLog.EventLogLevel.Informational);
				unused = "";
				// The single & runs both initialisers even if InitializeCensus returns false,
				// matching the teardown below, which always runs.
				if (InitializeCensus(ref unused) & InitializeChilkatManager())
				{
					// 0 or 1 selects the Tidy cleaner for HTML bodies; any other value selects the
					// regex cleaner.
					useTidyFlag = MqCenUtils.IfNullL(_session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ClearCacheIfStale));	
					if (useTidyFlag == 0 || useTidyFlag == 1)
						_useTidyDLL = USE_HTML_TIDY;
					else
						_useTidyDLL = USE_SPECIAL_REGEX;
					// Run integration for all projects that support the feature.
					foreach (VNProject pro in this._session.Projects)
					{
						// Runs for every project; integration runs only where the feature is
						// supported.
						_session.OpenProject(pro.ID);
						if (pro.SupportsFeature(VNProject.ProjectFeature.MailIntegration))
						{
							ProcessIntegrationsForProject(pro, this._session);
							// Removes this project's attachment files once its integrations are
							// done, since the paths are only needed while the rules run.
							DeleteTempAttachDir(pro);
						}
					}
				}

				// Counts polling passes toward the next integrity check. It is incremented even
				// when initialisation failed.
				intIntegritySleepCounter = intIntegritySleepCounter + 1;
				// The interval is read lazily and only while it is still 0, so a later change to
				// the setting takes effect only if the stored value was 0. An unset or zero
				// setting means every 30 passes.
				if (_mailIntegrityInterval == 0)
				{
					_mailIntegrityInterval = MqCenUtils.IfNullL(_session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MailIntegrityInterval));
					if (_mailIntegrityInterval == 0)
					{
						_mailIntegrityInterval = 30;
					}
				}

				UnInitializeCensus();
				UnInitializeChilkatManager();
				GC.Collect(); //'Clear memory - this call is needed as the Chilkat components leak like a sieve!

				// The integrity check runs only after this cycle's session and mail manager are
				// torn down, because StartMailIntegrityCheck opens its own. A negative
				// MailIntegrityInterval is non-zero, so it is never re-read and never passes this
				// test, which disables the check. For example, with an interval of 30 and the
				// default 2-minute frequency, the check runs on every 30th pass, not every 60
				// minutes of wall time.
				if (_mailIntegrityInterval > 0 && intIntegritySleepCounter >= _mailIntegrityInterval)
				{
					StartMailIntegrityCheck();
					intIntegritySleepCounter = 0;
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session)
		{
			try
			{
				IMqMailIntegrationCollection integrations = null;

				MqEventLog.LogInformation("SoldaRenSession.ProcessIntegrationsForProject, Processing project: " + project.Name, MqEventLog.EventLogLevel.Informational);

				integrations = new MqMailIntegrationManager(session, project).GetMailIntegrations();

                var integrationKeys = integrations.Keys; // DO NOT combine this line with the next (explicit array cast keys.ToArray() ) because then
                                                         // our service will fail at this point with a 'Could not cast' error.
				foreach (var oKey in (Array)integrationKeys)
				{
					try
					{
						var integration = integrations.GetItem(Conversions.ToInteger(oKey));
						if (integration.Enabled)
						{
							ProcessIntegration(integration, project);
						}
					}
					catch (System.Exception ex)
					{
						MqEventLog.LogError(ex);
					}
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void DeleteTempAttachDir(VNProject project)
		{
			try
			{
				string l_strPath;
				l_strPath = project.MqProject.DataFilesLocation;
				l_strPath = System.IO.Path.Combine(l_strPath, basConstants.TEMP_DATA_DIR);
				if (System.IO.Directory.Exists(l_strPath))
				{
					// Recursive: removes every per-message GUID folder under TEMP_DATA_DIR.
					System.IO.Directory.Delete(l_strPath, true);
				}

			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private void HandleSleepForService()
		{
			try
			{
				var m_objWaveStartDate = System.DateTime.Now;
				var m_objWaveSpan = new TimeSpan(0);

				// Sleeps in chunks of at most MAX_SLEEP_TIME so a stop request is noticed within
				// one chunk. Elapsed time is measured from the wall clock, so a chunk that
				// overruns shortens the next one.
				while (TimeSpan.Compare(m_objWaveSpan, serviceFrequency) == -1)
				{
					// Remaining time in milliseconds. For example, with the default 2 minutes and
					// nothing elapsed this is 120000, capped at MAX_SLEEP_TIME.
					int sleepLength = System.Convert.ToInt32((serviceFrequency.Subtract(m_objWaveSpan).TotalMilliseconds));
					if (sleepLength <= basConstants.MAX_SLEEP_TIME)
					{
						Thread.Sleep(sleepLength);
					}
					else
					{
						Thread.Sleep(basConstants.MAX_SLEEP_TIME);
					}

					if (!objParentThread.Running)
					{
						break;
					}

					m_objWaveSpan = System.DateTime.Now.Subtract(m_objWaveStartDate);
				}
			}
			catch (System.Exception e)
			{
				MqEventLog.LogError(e);
			}
		}
	}
}
