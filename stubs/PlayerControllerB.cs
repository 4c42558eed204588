// Stand-in for the game's player controller: plain walking, gravity, landing and fall damage, and
// the jump with its stamina cost and 0.15 s takeoff, written so that the mod's patches find what
// they look for. No copy of the game: only the members that the mod and the host use.
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff;

public class PlayerControllerB : MonoBehaviour
{
    private const float Gravity = 20f;
    private const float JumpForce = 8f;

    public CharacterController thisController;
    public QuickMenuManager quickMenuManager;
    public Camera gameplayCamera;
    public Vector2 moveInputVector;
    public float movementSpeed = 5f;
    public float carryWeight = 1f;
    public int health = 100;
    public bool isPlayerControlled = true;
    public bool isPlayerDead;
    public bool isFreeCamera;
    public bool disableMoveInput;
    public bool inSpecialInteractAnimation;
    public bool isClimbingLadder;
    public bool jetpackControls;
    public bool isUnderwater;
    public bool isPlayerSliding;
    public bool teleportedLastFrame;
    public bool isTypingChat;
    public int isMovementHindered;

    private float sprintMultiplier = 1f;
    private float sprintMeter = 1f;
    private bool isJumping;
    private bool isFallingFromJump;
    private bool isFallingNoJump;
    private bool takingFallDamage;
    private bool isSpeedCheating;
    private float fallValue;
    private float fallValueUncapped;

    private void Awake()
    {
        InputSystem.actions.FindAction("Jump", throwIfNotFound: true).performed += Jump_performed;
    }

    /// <summary>
    /// Gravity, then walking: the walking vector ends in "* sprintMultiplier" and is stored in a
    /// local, the IL that the mod's Update transpiler looks for.
    /// </summary>
    private void Update()
    {
        if (thisController.isGrounded && !isFallingFromJump)
        {
            fallValue = -1f;
            fallValueUncapped = -1f;
        }
        else
        {
            // A fall faster than 30 m/s (a drop of about 23 m) hurts on landing.
            fallValue = Mathf.Max(fallValue - Gravity * Time.deltaTime, -40f);
            fallValueUncapped -= Gravity * Time.deltaTime;
            takingFallDamage |= fallValueUncapped < -30f;
            isFallingNoJump = !isFallingFromJump;
        }
        Vector3 fall = new Vector3(0f, fallValue, 0f);
        Vector3 walking = (transform.right * moveInputVector.x + transform.forward * moveInputVector.y) *
            (movementSpeed / carryWeight) * sprintMultiplier;
        thisController.Move((walking + fall) * Time.deltaTime);
        if (isFallingNoJump && thisController.isGrounded)
        {
            isFallingNoJump = false;
            PlayerHitGroundEffects();
        }
    }

    private void LateUpdate()
    {
    }

    private void Jump_performed(InputAction.CallbackContext context)
    {
        if (!thisController.isGrounded || isJumping)
        {
            return;
        }
        isJumping = true;
        sprintMeter = Mathf.Clamp01(sprintMeter - 0.08f);
        StartCoroutine(PlayerJump());
    }

    private IEnumerator PlayerJump()
    {
        yield return new WaitForSeconds(0.15f);
        fallValue = JumpForce;
        fallValueUncapped = JumpForce;
        isJumping = false;
        isFallingFromJump = true;
        do
        {
            yield return null;
        }
        while (!thisController.isGrounded);
        isFallingFromJump = false;
        PlayerHitGroundEffects();
    }

    public void PlayerHitGroundEffects()
    {
        if (takingFallDamage)
        {
            takingFallDamage = false;
            DamagePlayer(fallValueUncapped < -45f ? 100 : 40, fallDamage: true);
        }
    }

    public void DamagePlayer(int damageNumber, bool fallDamage = false)
    {
        health = Math.Max(0, health - damageNumber);
        isPlayerDead = health == 0;
    }
}
