/*
 * Shows a video player to signed-in visitors and a refusal message to everyone else. OnInit turns
 * off the base page's login requirement, and bindPage checks IsLoggedIn itself, loading the player
 * settings from context before rendering their HTML.
 */
using System;

using Welravia.Library.Utils;
using Welravia.Web.Utils;

public partial class home_video : BasePage
{
    #region Properties

    private CVideoPlayerSetting m_videoSettings;

    /// <summary>
    /// Video player settings retrieved from session
    /// </summary>
    public CVideoPlayerSetting VideoSettings
    {
        get
        {
            // Created on first access so LoadFromContext always has an instance, even when the
            // setter was never called.
            if (this.m_videoSettings == null)
            {
                this.m_videoSettings = new CVideoPlayerSetting();
            }

            return m_videoSettings;
        }

        set
        {
            this.m_videoSettings = value;
        }
    }

    #endregion

    protected override void OnInit(EventArgs e)
    {
        this.CheckUser = false;

        base.OnInit(e);
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        bindPage();
    }

    private void bindPage()
    {
        if (base.IsLoggedIn)
        {
            this.VideoSettings.LoadFromContext();
            divVideoContainer.InnerHtml = this.VideoSettings.GetHTML();
        }
        else
        {
            divVideoContainer.InnerText = "You are not authorized to view the video file. Please log in to gain access.";
        }
    }

}
